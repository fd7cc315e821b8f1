/*
 * Reshapes the non-trafficable pieces of a car park layout. These are the CarParkPiece entries
 * whose Role is in Roles, kept in a caller's list that every public pass rewrites in place. Merge
 * unions overlapping pieces. Tidy splits off slim arms with Arms, opens loops and holes with
 * NoHoles, folds undersized pieces into a neighbour after testing them with Fits, then calls Meet.
 * Unspike, Necks, JoinGaps, SquareEnds and KeepInside each reshape islands further through polygon
 * clipping. Geometry an island gives up usually comes back as new "aisle" or "gore" pieces
 * appended to the same list. Necks chains Look, Part and the drawn-outline measures Neck and
 * NeckPoints, and reads two per-thread switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    // Tidies the non-trafficable pieces of a car park layout: merges, splits, trims and rounds islands.
    public static class CarParkIslands
    {
        /// <summary>
        /// Used three ways below: how far Arms grows the passable part before calling a narrow part
        /// an arm, the vertex distance under which Pinch treats an edge as a neighbour, and the
        /// shortest edge BayTip will consider.
        /// </summary>
        public const double ArmReachMm = 300d;
        /// <summary>
        /// An interior angle below this many degrees makes a corner sharp in Look, Tip and
        /// TipRounds; Shaving uses its own 71.5 limit instead.
        /// </summary>
        public const double NeckCornerDeg = 72d;

        /// <summary>
        /// Being ThreadStatic, each thread sees its own copy, false until set on that thread; when
        /// true, Necks returns 0 without touching the list.
        /// </summary>
        [ThreadStatic]
        internal static bool NecksOff;
        /// <summary>
        /// Per-thread like NecksOff; when true, BayTip always answers false, so Necks no longer
        /// spares or re-absorbs vertices lying on bay edges.
        /// </summary>
        [ThreadStatic]
        internal static bool BayTipOff;

        /// <summary>
        /// Spatial hash for point-in-polygon queries over many polygons. The constructor lists each
        /// polygon in every 10000-unit cell its bounding box overlaps, so Holds only tests the
        /// polygons registered in the point's own cell.
        /// </summary>
        internal sealed class Grid
        {
            const double Cell = 10000d;
            /// <summary>
            /// Folds the two cell indices into one long key. Two cells sharing a key would only add
            /// candidates, because Holds rechecks each box and polygon.
            /// </summary>
            static long K(long i, long j) => i * 1000003L + j;
            readonly System.Collections.Generic.Dictionary<long, List<int>> _cells = new System.Collections.Generic.Dictionary<long, List<int>>();
            /// <summary>
            /// _p and _box are parallel lists; the index stored in a cell picks the same entry in
            /// both.
            /// </summary>
            readonly System.Collections.Generic.List<IList<LayPt>> _p = new System.Collections.Generic.List<IList<LayPt>>();
            /// <summary>
            /// Each entry is {x0, y0, x1, y1} of one polygon's bounding box.
            /// </summary>
            readonly System.Collections.Generic.List<double[]> _box = new System.Collections.Generic.List<double[]>();

            public Grid(System.Collections.Generic.IEnumerable<IList<LayPt>> polys)
            {
                foreach (var poly in polys)
                {
                    // The polygon's index is taken before the Add, so it equals its position in _p
                    // and _box.
                    int idx = _p.Count;
                    _p.Add(poly);
                    CarParkGeom.Box(poly, out double x0, out double y0, out double x1, out double y1);
                    _box.Add(new[] { x0, y0, x1, y1 });
                    // Floor rather than a cast keeps negative coordinates in their own cell.
                    // Example: x from -5 to 25000 gives columns floor(-0.0005) = -1 through
                    // floor(2.5) = 2, four columns in all.
                    for (long i = (long)System.Math.Floor(x0 / Cell); i <= (long)System.Math.Floor(x1 / Cell); i++)
                        for (long j = (long)System.Math.Floor(y0 / Cell); j <= (long)System.Math.Floor(y1 / Cell); j++)
                        {
                            // Cells are created only when a polygon first reaches them, so an
                            // empty cell has no entry at all.
                            if (!_cells.TryGetValue(K(i, j), out var l)) _cells[K(i, j)] = l = new List<int>();
                            l.Add(idx);
                        }
                }
            }

            public bool Holds(LayPt pt)
            {
                // A point in a cell with no entry lies outside every polygon, since every polygon
                // is listed in all cells its box touches.
                if (!_cells.TryGetValue(K((long)System.Math.Floor(pt.X / Cell), (long)System.Math.Floor(pt.Y / Cell)), out var cell))
                    return false;
                foreach (int i in cell)
                {
                    var b = _box[i];
                    // The cheap box test comes before the exact InPoly test; boundary points count
                    // as inside the box.
                    if (pt.X < b[0] || pt.X > b[2] || pt.Y < b[1] || pt.Y > b[3]) continue;
                    // The first polygon that holds the point ends the search; which one it was is
                    // not reported.
                    if (CarParkGeom.InPoly(pt, _p[i])) return true;
                }
                return false;
            }
        }

        // The non-trafficable roles: the island proper, park outs, ends and the strip inside a median.
        public static readonly System.Collections.Generic.HashSet<string> Roles
            = new System.Collections.Generic.HashSet<string> { "island", "offer", "end", "strip" };

        /// <summary>
        /// Joins the non-trafficable pieces that overlap into one each. The first member of a group keeps
        /// the row and the first non-empty id; any further loops of the union become islands of their own.
        /// </summary>
        public static void Merge(List<CarParkPiece> pieces, double tol = 2)
        {
            // Collects the list positions of island-role pieces with at least three points;
            // positions within dist are the elements of the union-find below.
            var dist = new List<int>();
            for (int i = 0; i < pieces.Count; i++)
                if (Roles.Contains(pieces[i].Role) && pieces[i].Q != null && pieces[i].Q.Count >= 3)
                    dist.Add(i);
            // With fewer than two candidates nothing can overlap, and the list is left untouched.
            if (dist.Count < 2) return;

            int n = dist.Count;
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            // Union-find lookup with path compression: each call points the visited entries
            // straight at their root.
            int Find(int x) => parent[x] == x ? x : parent[x] = Find(parent[x]);

            // Tests every candidate pair, so cost grows with the square of the candidate count.
            // The box test with tol is the cheap reject, and only pairs passing QuadsOverlap with
            // -tol are linked.
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    var a = pieces[dist[i]].Q; var b = pieces[dist[j]].Q;
                    if (!CarParkGeom.BoxesMeet(a, b, tol)) continue;
                    if (!CarParkGeom.QuadsOverlap(a, b, -tol)) continue;
                    // Links the two roots, so overlap chains transitively: A over B and B over C
                    // put all three in one group.
                    parent[Find(i)] = Find(j);
                }

            var sets = new System.Collections.Generic.Dictionary<int, List<int>>();
            // Members are appended in dist order, so members[0] is always the group member
            // earliest in the list.
            for (int i = 0; i < n; i++) { int r = Find(i); if (!sets.TryGetValue(r, out var l)) sets[r] = l = new List<int>(); l.Add(dist[i]); }

            var drop = new System.Collections.Generic.HashSet<int>();
            var add = new List<CarParkPiece>();
            foreach (var members in sets.Values)
            {
                // A piece that overlaps nothing is never rewritten, and so keeps its own role.
                if (members.Count < 2) continue;
                // Union returns only cleaned loops above 0.01 m²; an empty answer leaves the whole
                // group as it was.
                var loops = Union(members.Select(i => (IList<LayPt>)pieces[i].Q).ToList(), tol);
                if (loops.Count == 0) continue;

                // Largest loop first; a union that grows well past its members is left alone.
                loops.Sort((x, y) => CarParkGeom.Area(y).CompareTo(CarParkGeom.Area(x)));
                // sum is the members' own areas and kept the union's. The union is refused when
                // kept > 1.01·sum + 100000. Example: members of 2,000,000 in total allow at most
                // 2,120,000 before the group is skipped.
                double sum = 0; foreach (int i in members) sum += CarParkGeom.Area(pieces[i].Q);
                double kept = 0; foreach (var l in loops) kept += CarParkGeom.Area(l);
                if (kept > sum * 1.01 + 100000) continue;

                // The merged piece takes the place of the first member and keeps its Row. Its role
                // is always "island", even when the members were "offer", "end" or "strip".
                var keep = pieces[members[0]];
                // The first non-empty Id among the members is kept; if all are empty the merged
                // piece gets "".
                string id = ""; foreach (int i in members) if (!string.IsNullOrEmpty(pieces[i].Id)) { id = pieces[i].Id; break; }
                pieces[members[0]] = new CarParkPiece { Role = "island", Id = id, Row = keep.Row, Q = loops[0] };
                // The other members are only marked here by index. All indices stay valid because
                // the list is rebuilt only after every group is done.
                for (int k = 1; k < members.Count; k++) drop.Add(members[k]);
                // Loops beyond the largest become separate islands with the first member's Row and
                // no Id set.
                for (int k = 1; k < loops.Count; k++)
                    add.Add(new CarParkPiece { Role = "island", Row = keep.Row, Q = loops[k] });
            }

            // Rebuilds the list, keeping survivors in their old order and appending the new loops
            // at the end, then copies the result back into the caller's list object.
            if (drop.Count == 0 && add.Count == 0) return;
            var kept2 = new List<CarParkPiece>();
            for (int i = 0; i < pieces.Count; i++) if (!drop.Contains(i)) kept2.Add(pieces[i]);
            kept2.AddRange(add);
            pieces.Clear(); pieces.AddRange(kept2);
        }

        /// <summary>
        /// Splits off slim arms, opens up loops and holes, folds islands too small for a car into a neighbour
        /// or into aisle, and finally meets touching islands. Returns the number of holes met.
        /// </summary>
        public static int Tidy(List<CarParkPiece> P, double minW = 1500, double minL = 2500,
            double filletMm = 1000, IList<IList<LayPt>> strips = null)
        {
            if (P == null) return 0;
            // holed counts every hole NoHoles is handed, not only the ones it has to cut. bays
            // below is the set of non-island pieces with at least three points, taken once before
            // any splitting; NoHoles only cuts open holes that hold one of these.
            int holed = 0;
            // The pieces that are not islands, used to decide which holes must be cut open.
            var bays = P.Where(x => !Roles.Contains(x.Role) && x.Q != null && x.Q.Count >= 3).ToList();

            // Split off arms too slim for a car; they become aisle.
            var okay = new List<CarParkPiece>();
            foreach (var x in P)
            {
                // Strips, other roles and degenerate pieces pass through unsplit.
                if (!Roles.Contains(x.Role) || x.Role == "strip" || x.Q == null || x.Q.Count < 3) { okay.Add(x); continue; }
                // The list returned here, named bodies, holds the slim arms plus small leftovers,
                // and these become aisle. The out list, named parts, holds the large remainders,
                // which keep the role, and the first of them keeps the Id.
                var bodies = Arms(x.Q, minW, strips, out var parts);
                // No arm found: the piece is kept as it was, including when the opening in Arms
                // leaves nothing at all.
                if (bodies.Count == 0) { okay.Add(x); continue; }
                bool first = true;
                foreach (var b in parts) { okay.Add(new CarParkPiece { Role = x.Role, Id = first ? x.Id : "", Row = x.Row, Q = b }); first = false; }
                foreach (var b in bodies) okay.Add(new CarParkPiece { Role = "aisle", Row = x.Row, Q = b });
            }

            // Open up any self-touching loop and cut open any hole that holds another piece.
            var list = new List<CarParkPiece>();
            foreach (var x in okay)
            {
                if (!Roles.Contains(x.Role) || x.Q == null || x.Q.Count < 3) { list.Add(x); continue; }
                // Every island-role piece, strips included, is run through Open with 75. An empty
                // result leaves the piece untouched.
                var parts = CarParkClip.Open(new[] { x.Q }, 75);
                if (parts.Count == 0) { list.Add(x); continue; }
                // The piece is rewritten only when Open changed the topology (several areas or a
                // hole) or the outline self-intersects or self-touches within 1.0; otherwise the
                // original points are kept.
                if (parts.Count == 1 && parts[0].Holes.Count == 0
                    && !CarParkGeom.SelfIntersects(x.Q) && !CarParkGeom.SelfTouches(x.Q, 1.0)) { list.Add(x); continue; }

                bool first = true;
                // Each opened area is split at any hole that holds a non-island piece, then each
                // outer loop is split into lobes. Shapes under 2500 mm² are dropped, and only the
                // first kept shape carries the Id.
                foreach (var part in parts)
                foreach (var outer in NoHoles(part, bays, ref holed))
                foreach (var shape in CarParkClip.Lobes(outer))
                {
                    if (CarParkGeom.Area(shape) < 2500) continue;
                    list.Add(new CarParkPiece { Role = x.Role, Id = first ? x.Id : "", Row = x.Row, Q = shape });
                    first = false;
                }
            }

            // An island too small for a car joins a neighbouring island if the union has no arms, else it becomes aisle.
            for (int i = 0; i < list.Count; i++)
            {
                // An island-role piece that is not a strip and cannot take a minW by minL car is
                // either merged into a neighbour or turned into aisle.
                var piece = list[i];
                if (!Roles.Contains(piece.Role) || piece.Role == "strip" || Fits(piece.Q, minW, minL)) continue;

                int with = -1;
                // The first neighbour in list order wins. It may be any island role, including a
                // strip or another undersized island, and the union must be one loop with no arms.
                for (int j = 0; j < list.Count && with < 0; j++)
                {
                    if (j == i) continue;
                    if (!Roles.Contains(list[j].Role)) continue;
                    if (!CarParkGeom.BoxesMeet(piece.Q, list[j].Q, 3)) continue;
                    var merged = Union(new[] { list[j].Q, piece.Q }, 2);
                    if (merged.Count != 1 || Arms(merged[0], minW, strips, out _).Count != 0) continue;
                    // The neighbour keeps its role, Id and Row; only its outline grows. A merged
                    // result that is still too small is tested again on a later scan.
                    list[j] = new CarParkPiece { Role = list[j].Role, Id = list[j].Id, Row = list[j].Row, Q = merged[0] };
                    with = j;
                }
                // Removing a piece shifts the indices, so the scan restarts from 0 (i = -1, then
                // i++). Every undersized piece is either removed or turned into aisle, so the
                // restarts come to an end.
                if (with >= 0) { list.RemoveAt(i); i = -1; continue; }

                // The undersized island becomes aisle and loses its Id.
                list[i] = new CarParkPiece { Role = "aisle", Q = piece.Q, Row = piece.Row };
            }

            // Meet runs last, so touching islands left by the steps above are joined or rounded
            // with a 150 gap and the given fillet.
            Meet(list, 150, filletMm);

            // The caller's list object is refilled rather than replaced.
            P.Clear(); P.AddRange(list);
            return holed;
        }

        /// <summary>
        /// Finds the arms of <paramref name="q"/> narrower than <paramref name="minW"/> that reach further than
        /// <see cref="ArmReachMm"/> past the passable part. Returns the arms and small leftovers; the larger
        /// remaining bodies are handed back in <paramref name="bodies"/>.
        /// </summary>
        public static System.Collections.Generic.List<System.Collections.Generic.List<LayPt>> Arms(
            System.Collections.Generic.IList<LayPt> q, double minW,
            System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> strips, out System.Collections.Generic.List<System.Collections.Generic.List<LayPt>> bodies)
        {
            bodies = new System.Collections.Generic.List<System.Collections.Generic.List<LayPt>>();
            var arms = new System.Collections.Generic.List<System.Collections.Generic.List<LayPt>>();
            // minW must exceed 2, so the opening radius minW/2 - 1 stays positive; a null or
            // degenerate q returns no arms and no bodies.
            if (q == null || q.Count < 3 || minW <= 2) return arms;
            // Erode and grow back, so only the parts narrower than minW fall away.
            var pass = CarParkClip.Open(new[] { q }, minW / 2 - 1).Select(a => (IList<LayPt>)a.Outer).ToList();
            // Example: minW 1500 opens with radius 749, so necks narrower than about 1500 vanish.
            // If nothing survives the whole shape is narrow, and no arms are returned, so callers
            // keep it whole.
            if (pass.Count == 0) return arms;

            List<IList<LayPt>> realms = null;
            // The difference of q and the passable part holds the narrow pieces that the opening
            // removed.
            foreach (var a in CarParkClip.Difference(new[] { q }, pass))
            {
                double area = CarParkClip.Area(a);
                if (area < 1) continue;

                // The passable part is grown by ArmReachMm only once, and only if some narrow
                // piece of 1 mm² or more exists.
                if (realms == null)
                {
                    realms = new List<IList<LayPt>>();
                    foreach (var w in pass)
                    foreach (var g in CarParkClip.Offset(w, ArmReachMm, false, 0.02))
                        realms.Add(g.Outer);
                }
                // A narrow piece lying within 300 of the passable part, apart from under 1000 mm²,
                // is a short stub rather than an arm. Example: a 200-deep nib is wholly inside the
                // grown realm, so it is skipped.
                if (CarParkClip.Difference(new[] { a.Outer }, realms).Sum(x => CarParkClip.Area(x)) < 1000) continue;

                // A narrow piece that mostly sits on a strip and is nearly as wide as it is left
                // in place.
                if (InStrip(a.Outer, area, strips)) continue;
                arms.Add(CarParkGeom.Clean(a.Outer, 0.5));
            }
            if (arms.Count == 0) return arms;

            var cut = new List<List<LayPt>>();
            // q minus all arms: remainders over 2500 mm² are bodies handed back to the caller,
            // smaller ones join the arms.
            foreach (var r in CarParkClip.Difference(new[] { q }, arms.Select(x => (IList<LayPt>)x)))
            {
                if (CarParkClip.Area(r) > 2500) bodies.Add(CarParkGeom.Clean(r.Outer, 0.5));
                else cut.Add(CarParkGeom.Clean(r.Outer, 0.5));
            }
            arms.AddRange(cut);  // small leftovers go with the arms
            return arms;
        }

        /// <summary>
        /// Removes repeated vertices and collinear backtracks. Returns the path without the redundant points.
        /// </summary>
        public static List<LayPt> Unspike(IList<LayPt> q)
        {
            // Works on a copy, and a null input gives an empty list. The loop never reduces below
            // three points and stops after 10000 removals.
            var p = new List<LayPt>(q ?? new List<LayPt>());
            for (int n = 0; n < 10000 && p.Count > 3; n++)
            {
                int v = -1;
                // Only the first offending vertex is removed per round; the scan then restarts,
                // because removal changes both neighbours' edges.
                for (int i = 0; i < p.Count && v < 0; i++)
                {
                    var prev = p[(i - 1 + p.Count) % p.Count];
                    var cur = p[i];
                    var next = p[(i + 1) % p.Count];
                    var d1 = cur - prev; var d2 = next - cur;
                    double l1 = d1.Length, l2 = d2.Length;
                    if (l1 < 0.5 || l2 < 0.5) { v = i; break; } // repeated vertex
                    // |cross| < 0.001·l1·l2 means the two directions differ by under about 0.06°,
                    // and a negative dot means the path reverses, so cur is the tip of a
                    // zero-width spike.
                    if (System.Math.Abs(d1.Cross(d2)) < 1e-3 * l1 * l2 && d1.Dot(d2) < 0) v = i; // collinear drop back
                }
                if (v < 0) break;
                p.RemoveAt(v);
            }
            return p;
        }

        /// <summary>
        /// Looks for a vertex that comes within 150 of a non-adjacent edge and splits the island there into two
        /// halves, each of at least 3.75 m². Returns the first half and the other in <paramref name="rest"/>, or null.
        /// </summary>
        public static List<LayPt> Pinch(IList<LayPt> q, out List<LayPt> rest)
        {
            rest = null;
            int n = q == null ? 0 : q.Count;
            // Fewer than six vertices is never split.
            if (n < 6) return null;
            for (int i = 0; i < n; i++)
            {
                var v = q[i];
                for (int a = 0; a < n; a++)
                {
                    if (a == i) continue;
                    // Both edges that meet at vertex i are skipped; they cannot pinch against
                    // their own end.
                    if ((a + 1) % n == i) continue;
                    if (a == (i - 1 + n) % n) continue;               // shares the vertex

                    var p1 = q[a]; var p2 = q[(a + 1) % n];
                    // An edge with an endpoint within 300 of v is a near neighbour along the
                    // outline, not a pinch across the inside.
                    if (CarParkGeom.Dist(v, p1) < ArmReachMm || CarParkGeom.Dist(v, p2) < ArmReachMm) continue;  // a neighbour, not a pinch
                    if (CarParkGeom.SegDist(v, p1, p2) >= 150) continue;

                    var seg = p2 - p1;
                    // t is the projection of v onto the edge, clamped to the segment; the max with
                    // 1e-9 guards a zero-length edge.
                    double t = System.Math.Max(0, System.Math.Min(1, (v - p1).Dot(seg) / System.Math.Max(1e-9, seg.Dot(seg))));
                    var up = p1 + seg * t;   // the closest point on the edge

                    var side1 = new List<LayPt>();
                    // side1 walks forward from vertex i to vertex a and closes at up. side2 starts
                    // at up and walks from a+1 round to i. The two halves share the cut line from
                    // v to up.
                    for (int m = i; ; m = (m + 1) % n) { side1.Add(q[m]); if (m == a) break; }
                    side1.Add(up);

                    var side2 = new List<LayPt> { up };
                    for (int m = (a + 1) % n; ; m = (m + 1) % n) { side2.Add(q[m]); if (m == i) break; }

                    // 3.75e6 mm² is 3.75 m². The first (i, a) pair in scan order whose halves both
                    // reach it is the one used.
                    if (CarParkGeom.Area(side1) < 3.75e6 || CarParkGeom.Area(side2) < 3.75e6) continue;
                    rest = side2;
                    return side1;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes needle vertices: sharp backtracks under 15 degrees that enclose less than 0.05 m².
        /// </summary>
        public static List<LayPt> Needles(IList<LayPt> q)
        {
            var p = new List<LayPt>(q ?? new List<LayPt>());
            // sin 15°: a reversal within 15° of straight back counts as a needle.
            double sin = System.Math.Sin(15 * System.Math.PI / 180);
            for (int n = 0; n < 1000 && p.Count > 3; n++)
            {
                int v = -1;
                for (int i = 0; i < p.Count && v < 0; i++)
                {
                    var prev = p[(i - 1 + p.Count) % p.Count];
                    var cur = p[i]; var next = p[(i + 1) % p.Count];
                    var d1 = cur - prev; var d2 = next - cur;
                    double l1 = d1.Length, l2 = d2.Length;
                    // Short edges are skipped rather than removed, since Unspike deals with them.
                    if (l1 < 0.5 || l2 < 0.5) continue;  // unspiked already
                    // |cross| is twice the area of the triangle prev, cur, next. Example: edges of
                    // 500 folding back 170°: |cross| = 250000·sin 10° ≈ 43412, which is under sin
                    // 15°·250000, and half of it (21706) is under 5e4, so cur is removed. With
                    // 1000 edges, half is about 86824 and the vertex stays.
                    double area = System.Math.Abs(d1.Cross(d2));
                    if (d1.Dot(d2) >= 0 || area >= sin * l1 * l2 || area / 2 >= 5e4) continue;
                    v = i;
                }
                if (v < 0) break;
                p.RemoveAt(v);
            }
            return p;
        }

        /// <summary>
        /// The shape of an island with spikes, shaved hooks and needles removed.
        /// </summary>
        internal static List<LayPt> NoHooks(IList<LayPt> q)
        {
            // Spikes go first, so Clean at 20 then works on an outline without zero-width returns.
            var p = Unspike(q);
            // A snip across a corner can leave a hook that only shows after cleaning
            var shaved = CarParkGeom.Clean(p, 20);
            var f = Unspike(shaved);
            // The shaved outline is used only if Unspike actually removed a vertex from it;
            // otherwise the unshaved points are kept, so Clean alone never moves the island.
            if (f.Count < shaved.Count) p = f;
            // The public Needles runs last, on whichever outline won.
            return Needles(p);
        }

        /// <summary>
        /// Unspikes every island in <paramref name="P"/> and splits those with a pinch in two.
        /// Returns the number changed.
        /// </summary>
        public static int Unspike(List<CarParkPiece> P)
        {
            int changed = 0;
            for (int i = 0; i < P.Count; i++)
            {
                var t = P[i];
                // Pieces with fewer than four points are skipped, as is any role outside Roles.
                if (!Roles.Contains(t.Role) || t.Q == null || t.Q.Count < 4) continue;
                var q = NoHooks(t.Q);
                // NoHooks may leave fewer than six points, in which case Pinch finds nothing.
                var two = Pinch(q, out var other);
                if (two != null)
                {
                    // Both halves keep the original Id and Row. i-- makes the first half be tried
                    // again at the same index; the appended half is reached later in the same
                    // loop, so splits repeat until no pinch remains.
                    P[i] = new CarParkPiece { Role = t.Role, Id = t.Id, Row = t.Row, Q = two };
                    P.Add(new CarParkPiece { Role = t.Role, Id = t.Id, Row = t.Row, Q = other });
                    i--; changed++;
                }
                else if (q.Count != t.Q.Count)
                { P[i] = new CarParkPiece { Role = t.Role, Id = t.Id, Row = t.Row, Q = q }; changed++; }
            }
            return changed;
        }

        /// <summary>True when the part lies mostly on a strip and is nearly as wide as the strip.</summary>
        static bool InStrip(IList<LayPt> part, double area, IList<IList<LayPt>> strips)
        {
            // Without strips nothing is exempt, so every narrow piece counts as an arm.
            if (strips == null || strips.Count == 0) return false;
            double per = 0;
            // Example for the width formula: a 1000 × 3000 part has perimeter 8000 and area 3e6;
            // sqrt(64e6 - 48e6) = 4000, so width = (8000 - 4000)/4 = 1000.
            for (int i = 0; i < part.Count; i++) per += CarParkGeom.Dist(part[i], part[(i + 1) % part.Count]);
            // The part's width, taken as the short side of a rectangle with the same perimeter and area.
            double width = (per - System.Math.Sqrt(System.Math.Max(0, per * per - 16 * area))) / 4;
            foreach (var s in strips)
            {
                // Only four-point strips are read, as rectangles whose width is the shorter of the
                // first two sides.
                if (s == null || s.Count != 4 || !CarParkGeom.BoxesMeet(part, s, 1)) continue;
                // At least half the part's area must overlap this strip.
                if (CarParkClip.Intersect(new[] { part }, new[] { s }).Sum(x => CarParkClip.Area(x)) < 0.5 * area) continue;
                double wide = System.Math.Min(CarParkGeom.Dist(s[0], s[1]), CarParkGeom.Dist(s[1], s[2]));
                // Example: on a 1200 wide strip, a part at least 960 wide counts as lying in it.
                if (width >= 0.8 * wide) return true;
            }
            return false;
        }

        /// <summary>
        /// Where two islands touch: those sharing more than a corner are merged into one, those meeting at a
        /// corner get the corner rounded off (or a small diamond cut out). Returns the number of corners treated.
        /// </summary>
        public static int Meet(List<CarParkPiece> P, double gapMm = 150, double filletMm = 1000)
        {
            int bevelled = 0;
            // Up to eight passes. Each change sets any, so the next pass sees the new outlines; a
            // pass that changes nothing ends the loop early.
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                for (int i = 0; i < P.Count; i++)
                {
                    // Only island-role pairs are looked at; the aisle pieces this method appends
                    // are never revisited.
                    if (!Roles.Contains(P[i].Role) || P[i].Q == null || P[i].Q.Count < 3) continue;
                    List<CarParkArea> overlay = null;
                    for (int j = i + 1; j < P.Count; j++)
                    {
                        if (!Roles.Contains(P[j].Role) || P[j].Q == null || P[j].Q.Count < 3) continue;
                        if (!CarParkGeom.BoxesMeet(P[i].Q, P[j].Q, 2)) continue;
                        // P[i] grown by 1 is computed once per i and cleared whenever P[i]
                        // changes.
                        if (overlay == null) overlay = CarParkClip.Offset(P[i].Q, 1, false, 0.02);
                        var meet = CarParkClip.Intersect(overlay.Select(a => a.Outer), new[] { P[j].Q });
                        // e is the overlap of the grown P[i] with P[j]. A shared wall of length L
                        // gives roughly L×1 of area, while a corner contact gives only a tiny
                        // patch. Example: a 3000 wall gives about 3000, well above the 25 limit.
                        double e = meet.Sum(a => CarParkClip.Area(a));
                        if (e <= 1e-6) continue;

                        if (e > 25)    // meeting along a wall, merged into one piece
                        {
                            var joined = Union(new List<IList<LayPt>> { P[i].Q, P[j].Q }, 2);
                            // A union that does not come out as one loop leaves the pair
                            // untouched.
                            if (joined.Count != 1) continue;
                            P[i] = new CarParkPiece
                            {
                                Role = P[i].Role == "strip" ? P[j].Role : P[i].Role,
                                Id = string.IsNullOrEmpty(P[i].Id) ? P[j].Id : P[i].Id,
                                Row = P[i].Row,
                                Q = joined[0]
                            };
                            // j-- keeps the inner scan on the element that slid into position j,
                            // and the grown overlay is rebuilt for the new P[i].
                            P.RemoveAt(j); j--;
                            any = true; overlay = null;
                            continue;
                        }

                        // The centroid of the first contact patch stands in as the touching
                        // corner.
                        var c = CarParkGeom.Centroid(meet[0].Outer);

                        bool cut = false;
                        foreach (int k in new[] { i, j })
                        {
                            // Each of the two pieces has its vertex nearest c rounded, provided
                            // one lies within gapMm (at least 50) and is convex.
                            var round = RoundCorner(P[k].Q, c, filletMm, gapMm);
                            if (round == null) continue;
                            foreach (var gap in CarParkClip.Difference(new[] { P[k].Q }, new[] { round }))
                                if (CarParkClip.Area(gap) > 1000) P.Add(new CarParkPiece { Role = "aisle", Q = gap.Outer });
                            P[k] = new CarParkPiece { Role = P[k].Role, Id = P[k].Id, Row = P[k].Row, Q = round };
                            cut = true;
                        }
                        if (!cut)
                        {
                            // Fallback when neither piece could be rounded: a diamond with
                            // half-diagonal gapMm, centred on the contact, is cut out of both.
                            // Only the first piece of each difference is kept.
                            var v = new List<LayPt> { new LayPt(c.X + gapMm, c.Y), new LayPt(c.X, c.Y + gapMm),
                                             new LayPt(c.X - gapMm, c.Y), new LayPt(c.X, c.Y - gapMm) };
                            foreach (int k in new[] { i, j })
                            {
                                var parts = CarParkClip.Difference(new[] { P[k].Q }, new[] { v });
                                if (parts.Count > 0) P[k] = new CarParkPiece { Role = P[k].Role, Id = P[k].Id, Row = P[k].Row, Q = CarParkGeom.Clean(parts[0].Outer, 0.5) };
                            }
                        }

                        // Each treated contact is counted and forces another pass, up to the limit
                        // of eight.
                        bevelled++; any = true; overlay = null;
                    }
                }
                if (!any) break;
            }
            return bevelled;
        }

        /// <summary>
        /// Rounds the convex vertex of <paramref name="q"/> nearest <paramref name="at"/> with an arc of
        /// <paramref name="radius"/>, limited to 45% of the shorter adjoining edge. Null when no vertex lies within
        /// <paramref name="near"/> (at least 50) or the vertex is not convex.
        /// </summary>
        internal static List<LayPt> RoundCorner(IList<LayPt> q, LayPt at, double radius, double near)
        {
            if (q == null || q.Count < 3 || radius <= 0) return null;
            int m = q.Count;
            int best = -1;
            // The search radius is at least 50, and the nearest vertex strictly closer than that
            // wins.
            double found = System.Math.Max(near, 50);
            for (int p = 0; p < m; p++)
            {
                double d = CarParkGeom.Dist(q[p], at);
                if (d >= found) continue;
                found = d; best = p;
            }
            if (best < 0) return null;

            var V = q[best];
            var A = q[(best - 1 + m) % m];
            var B = q[(best + 1) % m];
            var e1 = A - V; var e2 = B - V;
            double l1 = e1.Length, l2 = e2.Length;
            if (l1 < 1e-6 || l2 < 1e-6) return null;
            double area = CarParkGeom.SignedArea(q);
            // The turn at V must have the same sign as the winding; a reflex vertex returns null.
            if (System.Math.Sign((V - A).Cross(B - V)) != System.Math.Sign(area)) return null;  // a notch already

            e1 *= 1 / l1; e2 *= 1 / l2;
            // Example: a right angle gives e1·e2 = 0, acos = π/2, half angle π/4; angles within
            // 0.001 of flat or folded back return null.
            double ang = System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, e1.Dot(e2)))) / 2;   // half angle
            if (ang < 1e-3 || ang > System.Math.PI / 2 - 1e-3) return null;
            // cmd is the tangent distance from V. Example: radius 1000 at a right angle gives
            // 1000/tan 45° = 1000, but edges of 4000 and 1500 cap it at 0.45·1500 = 675, and then
            // wide = 675·tan 45° = 675 is the radius actually used.
            double cmd = System.Math.Min(radius / System.Math.Tan(ang), 0.45 * System.Math.Min(l1, l2));
            double wide = cmd * System.Math.Tan(ang);
            var bis = e1 + e2; bis *= 1 / bis.Length;
            // The centre lies on the bisector at wide/sin(half angle) from V: 675/sin 45° ≈ 954.6
            // in the example above.
            var cen = V + bis * (wide / System.Math.Sin(ang));
            var tanA = V + e1 * cmd;
            var tanB = V + e2 * cmd;

            double a1 = System.Math.Atan2(tanA.Y - cen.Y, tanA.X - cen.X);
            // The sweep is brought into [-π, π], so the arc takes the short way between the two
            // tangent points.
            double sweep = System.Math.Atan2(tanB.Y - cen.Y, tanB.X - cen.X) - a1;
            while (sweep > System.Math.PI) sweep -= 2 * System.Math.PI;
            while (sweep < -System.Math.PI) sweep += 2 * System.Math.PI;

            // At most 5° per segment and at least two: a 90° corner gets 18 segments.
            int segs = System.Math.Max(2, (int)System.Math.Ceiling(System.Math.Abs(sweep) / (5 * System.Math.PI / 180)));
            var res = new List<LayPt>(m + segs + 1);
            for (int i = 0; i < m; i++)
            {
                // V is replaced by tanA, the inner arc points and tanB, that is segs + 1 points;
                // every other vertex is copied unchanged.
                if (i != best) { res.Add(q[i]); continue; }
                for (int k = 0; k <= segs; k++)
                {
                    double a = a1 + sweep * k / segs;
                    res.Add(k == 0 ? tanA : k == segs ? tanB
                        : new LayPt(cen.X + wide * System.Math.Cos(a), cen.Y + wide * System.Math.Sin(a)));
                }
            }
            return res;
        }

        /// <summary>
        /// An outline as points, every bulge run out into arc segments within <paramref name="sagMm"/>.
        /// </summary>
        public static List<LayPt> Fine(CarParkIslandBlock.Rounded outline, double sagMm = 2.0)
        {
            var out_ = new List<LayPt>();
            // A null outline gives an empty list.
            int n = outline == null ? 0 : outline.Pts.Count;
            for (int i = 0; i < n; i++)
            {
                var a = outline.Pts[i];
                var b = outline.Pts[(i + 1) % n];
                // Edges with no bulge entry are straight.
                double bulge = i < outline.Bulges.Count ? outline.Bulges[i] : 0;
                double chord = CarParkGeom.Dist(a, b);
                out_.Add(a);
                if (System.Math.Abs(bulge) < 1e-9 || chord < 1e-9) continue;
                // The bulge is read as the tangent of a quarter of the arc's included angle.
                // Example: bulge 1 gives θ = π, a semicircle with r = chord/2 and d = 0, so the
                // centre is the chord midpoint.
                double theta = 4 * System.Math.Atan(bulge);
                double r = System.Math.Abs(chord / (2 * System.Math.Sin(theta / 2)));
                double d = chord / 2 / System.Math.Tan(theta / 2);
                var uj = new LayPt((b.X - a.X) / chord, (b.Y - a.Y) / chord);
                // upp is the left normal of the chord. d carries the sign of θ, so the centre
                // falls on the side given by the bulge sign.
                var upp = new LayPt(-uj.Y, uj.X);
                var cen = (a + b) * 0.5 + upp * d;
                double a1 = System.Math.Atan2(a.Y - cen.Y, a.X - cen.X);
                // per is the angle step whose sagitta equals sagMm, with the sag floored at 0.1.
                // Example: r = 1000 and sag 2 give acos(0.998) ≈ 0.0632 and per ≈ 0.1265 rad, so a
                // semicircle gets ceil(π/0.1265) = 25 segments.
                double per = 2 * System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, 1 - System.Math.Max(0.1, sagMm) / r)));
                int segs = System.Math.Max(2, (int)System.Math.Ceiling(System.Math.Abs(theta) / System.Math.Max(1e-4, per)));
                // Only the inner arc points are added; b is emitted as the start of the next edge.
                for (int k = 1; k < segs; k++)
                {
                    double ang = a1 + theta * k / segs;
                    out_.Add(new LayPt(cen.X + r * System.Math.Cos(ang), cen.Y + r * System.Math.Sin(ang)));
                }
            }
            return out_;
        }

        /// <summary>
        /// Joins pairs of islands that run alongside each other with a gap narrower than <paramref name="least"/>
        /// into one, bridging the gap. The bridge keeps out of bays, zones and <paramref name="keepClear"/>, swallows the
        /// aisle it covers, and is refused if the result has arms. Returns the number of joins.
        /// </summary>
        public static int JoinGaps(List<CarParkPiece> P, double least, IList<IList<LayPt>> keepClear = null,
            double minW = 1500, IList<IList<LayPt>> strips = null)
        {
            // A non-positive least returns 0 without looking at the list.
            if (least <= 0) return 0;
            // Bays and zones are collected once, before any join, and the bridge is later clipped
            // away from them.
            var bays = P.Where(x => x.Q != null && x.Q.Count >= 3 && (CarParkTypes.IsBay(x.Role) || x.Role == "zone"))
                .Select(x => (IList<LayPt>)x.Q).ToList();
            int joined = 0;
            // Each pass makes at most one join: the any flag stops both loops. The pass then
            // restarts, since the join changed the list.
            for (int pass = 0; pass < 100000; pass++)
            {
                bool any = false;
                for (int i = 0; i < P.Count && !any; i++)
                {
                    if (!Roles.Contains(P[i].Role) || P[i].Q == null || P[i].Q.Count < 3) continue;
                    for (int j = i + 1; j < P.Count && !any; j++)
                    {
                        if (!Roles.Contains(P[j].Role) || P[j].Q == null || P[j].Q.Count < 3) continue;
                        if (!CarParkGeom.BoxesMeet(P[i].Q, P[j].Q, least)) continue;
                        double gap = Gap(P[i].Q, P[j].Q);
                        // Pieces that touch or overlap (gap ≤ 1) and pieces at least least - 1
                        // apart are skipped.
                        if (gap <= 1 || gap >= least - 1) continue;
                        // Only where they run alongside for a metre or more, not where two corners nearly touch
                        if (NearLength(P[i].Q, P[j].Q, gap + 50) < 1000 && NearLength(P[j].Q, P[i].Q, gap + 50) < 1000) continue;

                        // The union with tolerance least/2 + 1 must come back as a single loop
                        // with no holes.
                        var closed = CarParkClip.Union(new[] { P[i].Q, P[j].Q }, least / 2 + 1);
                        if (closed.Count != 1 || closed[0].Holes.Count > 0) continue;
                        var shape = closed[0].Outer;

                        // Bays and zones are cut out of the joined shape; the largest remainder
                        // must still have no holes.
                        var near = bays.Where(b => CarParkGeom.BoxesMeet(b, shape, 1)).ToList();
                        if (near.Count > 0)
                        {
                            var left = CarParkClip.Difference(new[] { shape }, near)
                                .OrderByDescending(a => CarParkClip.Area(a)).ToList();
                            if (left.Count == 0 || left[0].Holes.Count > 0) continue;
                            shape = left[0].Outer;
                        }

                        // The join is refused if the added area overlaps any keep-clear polygon by
                        // more than 10000 mm². Otherwise keep-clear polygons touching the shape
                        // are cut away like bays.
                        if (keepClear != null)
                        {
                            var added = CarParkClip.Difference(new[] { shape }, new[] { P[i].Q, P[j].Q });
                            if (added.Count > 0 && keepClear.Any(k => k != null && k.Count >= 3
                                && CarParkClip.Intersect(added.Select(a => a.Outer), new[] { k }).Sum(a => CarParkClip.Area(a)) > 10000))
                                continue;
                            var clear = keepClear.Where(k => k != null && k.Count >= 3 && CarParkGeom.BoxesMeet(k, shape, 1)).ToList();
                            if (clear.Count > 0)
                            {
                                var left = CarParkClip.Difference(new[] { shape }, clear)
                                    .OrderByDescending(a => CarParkClip.Area(a)).ToList();
                                if (left.Count == 0 || left[0].Holes.Count > 0) continue;
                                shape = left[0].Outer;
                            }
                        }

                        shape = CarParkGeom.Clean(shape, 0.5);
                        // Cleaning can leave a self-crossing or self-touching loop, and such a
                        // join is refused.
                        if (CarParkGeom.SelfIntersects(shape) || CarParkGeom.SelfTouches(shape, 1)) continue;
                        // The first island must either keep its centroid inside or keep 90% of its
                        // area. The second must always keep 90%.
                        if (!CarParkGeom.InPoly(CarParkGeom.Centroid(P[i].Q), shape)
                            && CarParkClip.Intersect(new[] { shape }, new[] { P[i].Q }).Sum(a => CarParkClip.Area(a)) < 0.9 * CarParkGeom.Area(P[i].Q))
                            continue;
                        if (CarParkClip.Intersect(new[] { shape }, new[] { P[j].Q }).Sum(a => CarParkClip.Area(a)) < 0.9 * CarParkGeom.Area(P[j].Q))
                            continue;

                        // The aisle the bridge covers is swallowed, grown into the shape where most of it lies outside.
                        var swallowed = new List<CarParkPiece>();
                        bool ok = true;
                        // Aisle wholly outside the shape (outside equals its whole area within 1)
                        // is ignored. Aisle overlapping it is swallowed. When 1000 mm² or more of
                        // that aisle lies outside, the shape grows to take the whole aisle in, and
                        // any failure there refuses the join.
                        foreach (var w in P)
                        {
                            if (w.Role != "aisle" || w.Q == null || w.Q.Count < 3 || !CarParkGeom.BoxesMeet(w.Q, shape, 1)) continue;
                            double outside = CarParkClip.Difference(new[] { w.Q }, new[] { shape }).Sum(a => CarParkClip.Area(a));
                            if (System.Math.Abs(outside - CarParkGeom.Area(w.Q)) < 1) continue;
                            swallowed.Add(w);
                            if (outside < 1000) continue;
                            var whole = CarParkClip.Union(new[] { shape, w.Q }, 0);
                            var grown = whole.Count == 1 && whole[0].Holes.Count == 0 ? CarParkGeom.Clean(whole[0].Outer, 0.5) : null;
                            if (grown == null || CarParkGeom.SelfTouches(grown, 1) || CarParkGeom.SelfIntersects(grown)) { ok = false; break; }
                            shape = grown;
                        }
                        // A joined shape with arms narrower than minW is refused.
                        if (!ok || Arms(shape, minW, strips, out _).Count > 0) continue;

                        var first = P[i];
                        var second = P[j];
                        var merged = new CarParkPiece
                        {
                            Role = first.Role == "strip" ? second.Role : first.Role,
                            Id = string.IsNullOrEmpty(first.Id) ? second.Id : first.Id,
                            Row = first.Row,
                            Q = shape
                        };
                        // Removal is by reference, so first is looked up again by IndexOf after
                        // the removals have shifted positions.
                        P.Remove(second);
                        foreach (var w in swallowed) P.Remove(w);
                        P[P.IndexOf(first)] = merged;
                        joined++;
                        any = true;
                    }
                }
                if (!any) break;
            }
            return joined;
        }

        /// <summary>
        /// Cuts islands at corners too sharp to round and at necks narrower than <paramref name="least"/>. Pieces that
        /// still fit a <paramref name="least"/> by <paramref name="leastL"/> rectangle stay islands; the rest become
        /// aisle, or gore when 0.5 m² or more. Returns the number of islands replaced.
        /// </summary>
        public static int Necks(List<CarParkPiece> P, double least = 1500, double leastL = 2500, IList<IList<LayPt>> keep = null,
            Func<IList<LayPt>, CarParkIslandBlock.Rounded> drawn = null, Func<LayPt, bool> faces = null, double fillet = 0,
            double start = 0, IList<IList<LayPt>> bays = null)
        {
            // Returns 0 for a null list, a non-positive least, or when NecksOff is set on this
            // thread.
            if (P == null || least <= 0 || NecksOff) return 0;
            var bayL = bays == null ? new List<IList<LayPt>>() : bays.Where(b => b != null && b.Count >= 3).ToList();
            Func<List<LayPt>, int, bool> bayTip = (qq, i) => BayTip(qq, i, bayL);
            // Empty or degenerate keep polygons are dropped. Those meeting an island are later
            // passed to Part as areas that cut-offs must not eat.
            var km = keep == null ? new List<IList<LayPt>>() : keep.Where(k => k != null && k.Count >= 3).ToList();
            var add = new List<CarParkPiece>();
            var drop = new HashSet<CarParkPiece>();
            foreach (var t in P)
            {
                if (!Roles.Contains(t.Role) || t.Role == "strip" || t.Q == null || t.Q.Count < 3) continue;
                // Clean returns a List here, so this resolves to the private Needles overload that
                // removes short folds, not the public backtrack one.
                var q = Needles(CarParkGeom.Clean(t.Q, 0.5));
                if (q.Count < 3) continue;
                // The winding is made positive, so the turn sign in Look, TipRoundsAt and the
                // corner helpers means convex for positive turns.
                if (CarParkGeom.SignedArea(q) < 0) q.Reverse();
                var sharp = new List<int>();
                // Look: 0 leaves the island as is, 1 means only sharp corners are to be cut, 2
                // means full neck cutting.
                int look = Look(q, least, sharp, start);
                if (look == 0) continue;
                // Only sharp corners: cut each corner that cannot be rounded off with an aisle corner.
                if (look == 1 && faces != null)
                {
                    var rests = new List<List<LayPt>>();
                    foreach (int i in sharp)
                    {
                        // Corners on a bay edge, and corners that an aisle corner can round off,
                        // are kept.
                        if (bayTip(q, i) || TipRoundsAt(q, i, faces, fillet, System.Math.Max(least, start))) continue;
                        int nq = q.Count;
                        var at0 = q[(i - 1 + nq) % nq]; var at = q[i]; var endIn = q[(i + 1) % nq];
                        // The corner piece is sized from half of max(least, start) plus 2, using
                        // the unit directions into and out of the vertex.
                        var r = CarParkAisles.Corner(at, (at - at0) * (1 / (at - at0).Length), (endIn - at) * (1 / (endIn - at).Length),
                            System.Math.Max(least, start) / 2 + 2, 1);
                        if (r != null && r.Corner != null && r.Corner.Count >= 3) rests.Add(r.Corner);
                    }
                    // With no corner to cut, the island is neither dropped nor changed.
                    if (rests.Count == 0) continue;
                    // Growing the corners a millimetre makes the cut line clear the polygon boundary.
                    var grown = rests.SelectMany(x => CarParkClip.Offset(x, 1, false, 0.02)).Select(a => (IList<LayPt>)a.Outer).ToList();
                    // The island minus the grown corners, largest first; the corners themselves
                    // are then clipped to q, so only the island's part of each becomes aisle or
                    // gore.
                    var shaved = CarParkClip.Difference(new[] { q }, grown).OrderByDescending(x => CarParkClip.Area(x)).ToList();
                    rests = rests.SelectMany(x => CarParkClip.Intersect(new[] { x }, new[] { q }).Select(a => a.Outer)).ToList();
                    drop.Add(t);
                    bool lead = true;
                    // Hole-free pieces are cleaned against q. Those still fitting a least × leastL
                    // car stay islands, and only the first of them keeps the Id; the rest join the
                    // cut corners.
                    foreach (var part in Plain(shaved))
                    {
                        var sh = NoSpikes(part.Outer, q);
                        if (sh.Count < 3) continue;
                        if (Fits(sh, least, leastL))
                        {
                            add.Add(new CarParkPiece { Role = t.Role, Id = lead ? t.Id : "", Row = t.Row, Q = sh });
                            lead = false;
                        }
                        else rests.Add(sh);
                    }
                    foreach (var rest in rests)
                    {
                        // Pieces under 1 mm² vanish. Those of 5e5 mm² (0.5 m²) or more become gore
                        // and smaller ones aisle, all with Row "neck".
                        double reas = CarParkGeom.Area(rest);
                        if (reas < 1) continue;
                        add.Add(new CarParkPiece { Role = reas >= 5e5 ? "gore" : "aisle",
                            Q = CarParkGeom.Clean(rest, 0.1), Row = "neck" });
                    }
                    continue;
                }
                var keep2 = km.Where(k => CarParkGeom.BoxesMeet(k, q, 1)).ToList();
                var rests2 = new List<List<LayPt>>();
                var spare = new List<List<LayPt>>();
                // Part returning false means nothing was cut, so the island stays.
                if (!Part(q, least, keep2, drawn, faces, fillet, 0, rests2, spare)) continue;
                drop.Add(t);
                // A cut-off piece at a vertex lying on a bay goes back into the part it overlaps most.
                for (int i = 0; i < q.Count && rests2.Count > 0; i++)
                {
                    // Only vertices lying on a bay edge, with a run of island edge along it, pull
                    // a cut-off back in.
                    if (!bayTip(q, i)) continue;
                    var v = q[i];
                    for (int p = 0; p < spare.Count; p++)
                    {
                        var s = spare[p];
                        // A spare piece qualifies when it holds the vertex or has a point within 5
                        // of it.
                        if (!CarParkGeom.InPoly(v, s) && !s.Any(w => CarParkGeom.Dist(w, v) < 5)) continue;
                        int eat = -1; double grew = 0;
                        for (int e = 0; e < rests2.Count; e++)
                        {
                            if (!CarParkGeom.BoxesMeet(rests2[e], s, 5)) continue;
                            var het = CarParkClip.Intersect(
                                CarParkClip.Offset(s, 5, false, 0.02).Select(z => z.Outer), new[] { rests2[e] });
                            // The spare grown by 5 must overlap the kept part by at least 1500
                            // mm². Among qualifying parts, the one giving the largest single-loop
                            // union wins.
                            if (het.Sum(z => CarParkClip.Area(z)) < 1500) continue;
                            var merged = CarParkClip.Union(new[] { rests2[e], s }, 1);
                            // Only a union that stays one loop is absorbed.
                            if (merged.Count != 1) continue;
                            double area = CarParkClip.Area(merged[0]);
                            if (area <= grew) continue;
                            grew = area; eat = e;
                        }
                        if (eat < 0) continue;
                        // The same union is recomputed and tidied. A result with fewer than three
                        // points, or one that self-touches or self-intersects, leaves the spare
                        // where it is.
                        var part = NoHooks(CarParkGeom.Clean(CarParkClip.Union(new[] { rests2[eat], s }, 1)[0].Outer, 0.5));
                        if (part.Count < 3 || CarParkGeom.SelfTouches(part, 1) || CarParkGeom.SelfIntersects(part)) continue;
                        rests2[eat] = part;
                        spare.RemoveAt(p); p--;
                    }
                }
                // Sorted largest first, so in the loop below lo always names a part at least as
                // large as hi.
                rests2 = rests2.OrderByDescending(x => CarParkGeom.Area(x)).ToList();
                // A smaller part running alongside a larger one across a gap narrower than least is given up.
                for (int hi = 1; hi < rests2.Count; hi++)
                {
                    for (int lo = 0; lo < hi; lo++)
                    {
                        // Same alongside test as in JoinGaps: a gap between 1 and least - 1 and at
                        // least 1000 of shared run.
                        if (!CarParkGeom.BoxesMeet(rests2[hi], rests2[lo], least)) continue;
                        double gap = Gap(rests2[hi], rests2[lo]);
                        if (gap <= 1 || gap >= least - 1) continue;
                        if (NearLength(rests2[hi], rests2[lo], gap + 50) < 1000 && NearLength(rests2[lo], rests2[hi], gap + 50) < 1000) continue;
                        // The smaller part is given up. After RemoveAt, hi-- with the break makes
                        // the same index be checked next, now holding the following part.
                        spare.Add(rests2[hi]);
                        rests2.RemoveAt(hi);
                        hi--;
                        break;
                    }
                }
                bool first = true;
                foreach (var part in rests2)
                {
                    // A part stays an island if it fits the car or touches a keep polygon; only
                    // the first kept part carries the Id.
                    if (Fits(part, least, leastL) || keep2.Any(k => CarParkGeom.BoxesMeet(k, part, 1)))
                    {
                        add.Add(new CarParkPiece { Role = t.Role, Id = first ? t.Id : "", Row = t.Row, Q = part });
                        first = false;
                    }
                    else spare.Add(part);
                }
                foreach (var part in spare)
                {
                    double reas = CarParkGeom.Area(part);
                    if (reas < 1) continue;
                    add.Add(new CarParkPiece { Role = reas >= 5e5 ? "gore" : "aisle", Q = CarParkGeom.Clean(part, 0.1), Row = "neck" });
                }
            }
            // Returns the number of islands replaced; their replacements are appended after the
            // survivors.
            if (drop.Count == 0) return 0;
            var kept = P.Where(pc => !drop.Contains(pc)).ToList();
            kept.AddRange(add);
            P.Clear(); P.AddRange(kept);
            return drop.Count;
        }

        /// <summary>
        /// True for a vertex of an island lying on a bay edge (within 30) near one of its ends, with an adjoining
        /// island edge running along that bay edge within 1.5 degrees.
        /// </summary>
        internal static bool BayTip(IList<LayPt> q, int i, IList<IList<LayPt>> bays)
        {
            // Returns false for a null or degenerate island and when no bays are given.
            if (BayTipOff || bays == null || bays.Count == 0 || q == null || q.Count < 3) return false;
            int n = q.Count;
            var lann = q[(i - 1 + n) % n]; var v = q[i]; var er = q[(i + 1) % n];
            double sin = System.Math.Sin(1.5 * System.Math.PI / 180);
            foreach (var b in bays)
            {
                int m = b.Count;
                for (int e = 0; e < m; e++)
                {
                    var p1 = b[e]; var p2 = b[(e + 1) % m];
                    var span = p2 - p1;
                    double len = span.Length;
                    // Bay edges shorter than 300 are ignored.
                    if (len < ArmReachMm) continue;
                    var lane = span * (1 / len);
                    // v must lie within 100 of an end of the bay edge and within 30 of the edge
                    // itself.
                    if (CarParkGeom.Dist(v, p1) > 100 && CarParkGeom.Dist(v, p2) > 100) continue;
                    if (CarParkGeom.SegDist(v, p1, p2) > 30) continue;
                    foreach (var end in new[] { lann, er })
                    {
                        var run = end - v;
                        double reach = run.Length;
                        if (reach < ArmReachMm) continue;
                        // The cross of two unit vectors is the sine of the angle between them, so
                        // runs within 1.5° either way along the edge pass.
                        if (System.Math.Abs((run * (1 / reach)).Cross(lane)) > sin) continue;
                        // The point halfway along the shorter of the run and the bay edge must
                        // also be within 30 of the bay edge. Example: an island edge of 2000 from
                        // p1 along a 5000 bay edge is checked 1000 in.
                        if (CarParkGeom.SegDist(v + run * (System.Math.Min(reach, len) / 2 / reach), p1, p2) > 30) continue;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Removes vertices where the outline folds back on itself within 5 degrees along an edge shorter than 150.
        /// </summary>
        private static List<LayPt> Needles(List<LayPt> p)
        {
            // Works in place on the given list and returns it, making up to four passes and never
            // reducing below three points.
            for (int pass = 0; pass < 4 && p.Count > 3; pass++)
            {
                bool any = false;
                for (int i = 0; i < p.Count && p.Count > 3; i++)
                {
                    var prev = p[(i - 1 + p.Count) % p.Count];
                    var cur = p[i]; var next = p[(i + 1) % p.Count];
                    // Both vectors point away from cur, so an angle near 0 between them means the
                    // outline doubles back.
                    var d1 = prev - cur; var d2 = next - cur;
                    double l1 = d1.Length, l2 = d2.Length;
                    if (l1 < 1e-6 || l2 < 1e-6) continue;
                    double turn = System.Math.Atan2(d1.Cross(d2), d1.Dot(d2));
                    // Example: a 120-long spur folding back within 4° is removed, while the same
                    // fold with both edges 150 or longer stays.
                    if (System.Math.Abs(turn) >= 5 * System.Math.PI / 180 || System.Math.Min(l1, l2) >= 150) continue;
                    // After RemoveAt, i-- makes the vertex that moved into position i be tested
                    // next.
                    p.RemoveAt(i); i--; any = true;
                }
                if (!any) break;
            }
            return p;
        }

        /// <summary>
        /// Squares islands off at the open end of each aisle end: the part of an island inside the area
        /// beside and ahead of the end is cut away as aisle. Returns how many islands were cut.
        /// </summary>
        internal static int SquareEnds(List<CarParkPiece> P,
            List<System.Collections.Generic.KeyValuePair<List<LayPt>, bool>> ends, IList<IList<LayPt>> turns = null,
            double beside = 3000, double ahead = 7000)
        {
            int done = 0;
            foreach (var hand in ends)
            {
                var q = hand.Key;
                if (q == null || q.Count != 4) continue;
                // The flag picks which end of the four-point quad is open. With true, corners 0
                // and 3 are that end and s runs from 0 to 1; with false, corners 1 and 2 are that
                // end and s runs from 1 to 0.
                var widish = hand.Value ? q[0] : q[1];
                var widish2 = hand.Value ? q[3] : q[2];
                var s = (hand.Value ? q[1] : q[0]) - widish;
                double sl = s.Length;
                if (sl < 1) continue;
                s *= 1 / sl;
                // along runs across the end from widish2 towards widish, and is the direction the
                // cutter extends.
                var along = widish - widish2;
                double al = along.Length;
                if (al < 1) continue;
                along *= 1 / al;

                var lid = (widish + widish2) * 0.5;
                // The cutter spans from 5 past the end, opposite to s, back to beside behind it,
                // and reaches ahead along along. With the defaults it is 3005 by 7000.
                var cutter = new List<LayPt> { widish + s * 5, widish - s * beside,
                    widish - s * beside + along * ahead, widish + s * 5 + along * ahead };

                for (int i = 0; i < P.Count; i++)
                {
                    var piece = P[i];
                    if (!Roles.Contains(piece.Role) || piece.Q == null || piece.Q.Count < 3) continue;
                    // Past the box test, only an island holding the point 100 back from the middle
                    // of the end, or within 150 of it, is cut.
                    if (!CarParkGeom.BoxesMeet(piece.Q, cutter, 1)) continue;

                    // Only an island reaching the end itself.
                    if (EdgeDist(lid - s * 100, piece.Q) > 150 && !CarParkGeom.InPoly(lid - s * 100, piece.Q)) continue;

                    // The part of the island inside the cutter must be between 1e4 mm² and 6e6 mm²
                    // (6 m²); otherwise the island is left.
                    var stocks = CarParkClip.Intersect(new[] { piece.Q }, new[] { cutter });
                    double reaches =
                        stocks.Sum(a => CarParkClip.Area(a));
                    if (reaches < 1e4 || reaches > 6e6) continue;

                    // A turn lying in the cutter keeps the island as it is.
                    if (turns != null && turns.Any(t => CarParkGeom.BoxesMeet(t, cutter, 1)
                        && CarParkClip.Intersect(new[] { t }, new[] { cutter }).Sum(a => CarParkClip.Area(a)) > 1e4)) continue;

                    // The largest remainder keeps the island's identity. Other remainders and
                    // every cut part are appended as aisle; the loop over P reaches them but skips
                    // them by role.
                    var kept = CarParkClip.Difference(new[] { piece.Q }, new[] { cutter })
                        .OrderByDescending(a => CarParkClip.Area(a)).ToList();
                    if (kept.Count == 0) continue;
                    P[i] = new CarParkPiece { Role = piece.Role, Id = piece.Id, Row = piece.Row,
                        Q = CarParkGeom.Clean(kept[0].Outer, 0.5) };
                    for (int k = 1; k < kept.Count; k++)
                        P.Add(new CarParkPiece { Role = "aisle", Q = kept[k].Outer });
                    foreach (var a in stocks) P.Add(new CarParkPiece { Role = "aisle", Q = a.Outer });
                    done++;
                }
            }
            return done;
        }

        /// <summary>
        /// Classifies <paramref name="q"/>: 0 when there is nothing to cut, 1 when only sharp corners (listed in
        /// <paramref name="sharp"/>) need cutting, 2 when the shape needs the full neck test.
        /// </summary>
        private static int Look(List<LayPt> q, double least, List<int> sharp, double start = 0)
        {
            int n = q.Count;
            // A polygon under three points is sent to the full neck test.
            if (n < 3) return 2;
            for (int i = 0; i < n; i++)
            {
                var prev = q[(i - 1 + n) % n];
                var v = q[i];
                var next = q[(i + 1) % n];
                var d1 = v - prev; var d2 = next - v;
                if (d1.Length < 1e-6 || d2.Length < 1e-6) continue;
                double turn = System.Math.Atan2(d1.Cross(d2), d1.Dot(d2)) * 180 / System.Math.PI;
                // On positive winding the turn is the exterior angle, so the interior is 180 -
                // turn. Example: turn 90 gives 90 interior, not sharp; turn 120 gives 60, which is
                // sharp.
                if (turn >= 0 && 180 - turn < NeckCornerDeg) sharp.Add(i);
            }
            foreach (int i in sharp)
            {
                var prev = q[(i - 1 + n) % n];
                var v = q[i];
                var next = q[(i + 1) % n];
                var d1 = v - prev; var d2 = next - v;
                double interior = System.Math.Atan2(d1.Cross(d2), d1.Dot(d2));
                // The variable named interior holds the turn in radians, so (π - interior)/2 is
                // half the interior angle. Example: least 1500 at a 60° corner gives cut = 750/tan
                // 30° ≈ 1299, so both edges need at least 2598.
                double cut = System.Math.Max(least, start) / 2 / System.Math.Tan((System.Math.PI - interior) / 2);
                if (cut > d1.Length / 2 || cut > d2.Length / 2) return 2;   // the corner cut does not fit its edges
                // Any sharp corner with an edge under 1000 also needs the full test.
                if (d1.Length < 1000 || d2.Length < 1000) return 2;
            }
            int bodies = sharp.Count > 0 ? 1 : 0;
            // Shapes with more than 400 vertices skip the pairwise scan below and are sent to the
            // full test.
            if (n > 400) return 2;

            // Widths at or over least - 0.5 are not treated as necks.
            double clear = least - 0.5;

            // Two stretches of outline far apart along the outline but closer than least across the inside make a neck.
            double distance = 0;
            // base_[i] is the outline distance to vertex i; distance ends as the perimeter.
            var base_ = new double[n + 1];
            for (int i = 0; i < n; i++) { base_[i] = distance; distance += CarParkGeom.Dist(q[i], q[(i + 1) % n]); }

            for (int i = 0; i < n; i++)
            {
                var seg = q[i]; var end = q[(i + 1) % n];
                double lox = System.Math.Min(seg.X, end.X) - clear, hix = System.Math.Max(seg.X, end.X) + clear;
                double loy = System.Math.Min(seg.Y, end.Y) - clear, hiy = System.Math.Max(seg.Y, end.Y) + clear;
                // j starts two edges on, skipping the next edge; the first and last edges also
                // share a vertex and are skipped.
                for (int j = i + 2; j < n && !(i == 0 && j == n - 1); j++)
                {
                    var far = q[j]; var depart = q[(j + 1) % n];
                    // Edge j must reach the box of edge i grown by clear.
                    if (System.Math.Max(far.X, depart.X) < lox || System.Math.Min(far.X, depart.X) > hix
                        || System.Math.Max(far.Y, depart.Y) < loy || System.Math.Min(far.Y, depart.Y) > hiy) continue;
                    // The least of the four endpoint-to-segment distances quickly rejects edge
                    // pairs that never come within clear.
                    double nearest = System.Math.Min(System.Math.Min(CarParkGeom.SegDist(seg, far, depart), CarParkGeom.SegDist(end, far, depart)),
                        System.Math.Min(CarParkGeom.SegDist(far, seg, end), CarParkGeom.SegDist(depart, seg, end)));
                    if (nearest >= clear) continue;
                    double length = CarParkGeom.Dist(seg, end);
                    double need = CarParkGeom.Dist(far, depart);
                    // Samples along edge i about every 250 and projects each onto edge j.
                    int steps = System.Math.Max(1, (int)System.Math.Ceiling(length / 250));
                    for (int s = 0; s <= steps; s++)
                    {
                        var at = seg + (end - seg) * (s / (double)steps);
                        var note = depart - far;
                        double t = need < 1e-9 ? 0 : System.Math.Max(0, System.Math.Min(1, (at - far).Dot(note) / (need * need)));
                        var keep = far + note * t;   // the closest point on the other edge
                        if (CarParkGeom.Dist(at, keep) >= clear) continue;
                        // span is the outline distance between the two points, taken the shorter
                        // way round; pairs under 2600 apart are local and ignored.
                        double span = System.Math.Abs(base_[j] + need * t - (base_[i] + length * s / steps));
                        span = System.Math.Min(span, distance - span);
                        if (span < 2600) continue;

                        var mid = (at + keep) * 0.5;
                        // A chord whose midpoint lies inside q, or one shorter than 50, marks a
                        // neck, and the full test is needed.
                        if (CarParkGeom.Dist(at, keep) < 50 || CarParkGeom.InPoly(mid, q)) return 2;
                    }
                }
            }
            // No neck: 1 if sharp corners were found, else 0.
            return bodies;
        }

        /// <summary>
        /// Cuts <paramref name="q"/> at its necks narrower than <paramref name="least"/>. The kept parts go to
        /// <paramref name="parts"/>, the cut-off pieces to <paramref name="cutOut"/>. False when nothing was cut.
        /// </summary>
        private static bool Part(List<LayPt> q, double least, List<IList<LayPt>> mine,
            Func<IList<LayPt>, CarParkIslandBlock.Rounded> drawn, Func<LayPt, bool> faces, double fillet,
            int depth, List<List<LayPt>> parts, List<List<LayPt>> cutOut)
        {
            // Example: least 1500 gives apart 749.75, and ahead = 749.75·(1/sin 36° - 1) + 5 ≈
            // 531.
            double apart = least / 2 - 0.25;
            // How far a shaved edge may stand off the opened shape at a 36 degree corner.
            double ahead = apart * (1 / System.Math.Sin(0.6283185307179586) - 1) + 5;

            var polys = new List<List<LayPt>>();
            var cut = new List<List<LayPt>>();
            bool squared = false, edgeCut = false;

            // Opens q with a rounded tool of radius apart; whatever cannot hold a circle about
            // least wide falls away.
            var keep_ = CarParkClip.OpenRound(new[] { q }, apart, 0.5);
            double size = CarParkGeom.Area(q);

            // Nothing worth cutting comes off, the geometry is left alone
            double parkOut = keep_.Sum(a => CarParkClip.Area(a));
            // Under 1000 mm² removed means nothing worth cutting, and q is kept as the only part.
            if (size - parkOut >= 1000)
            {
                // The opened shape is grown by 0.5 so that hairline gaps do not count. Keep
                // polygons (mine) are also excluded, and pieces of 100 mm² or less are ignored.
                var grown = keep_.SelectMany(a => CarParkClip.Offset(a.Outer, 0.5, true, 0.25)).Select(a => (IList<LayPt>)a.Outer).ToList();
                var slivers = CarParkClip.Difference(new[] { q }, grown.Concat(mine)).Where(a => CarParkClip.Area(a) > 100).ToList();

                // Every edge of every ring of the opened shape, holes included, is a reference for
                // Shaving.
                var openEdges = new List<LayPt[]>();
                foreach (var open in keep_)
                    foreach (var ring in new[] { open.Outer }.Concat(open.Holes))
                        for (int x = 0; x < ring.Count; x++)
                            openEdges.Add(new[] { ring[x], ring[(x + 1) % ring.Count] });

                // Shavings along the opened shape go back; the rest are thin pieces.
                var back = new List<IList<LayPt>>();
                // Slivers that are only shaved-off convex corners lying along the opened shape go
                // back; all others are thin.
                var thin = new List<List<LayPt>>();
                foreach (var s in slivers)
                {
                    if (Shaving(s.Outer, q, openEdges, ahead)) back.Add(s.Outer);
                    else thin.Add(s.Outer);
                }
                // A tip is a thin piece holding exactly one corner of q, and that corner sharp.
                // Thin pieces that are not tips are always cut.
                var tips = thin.Where(t => Tip(t, q)).ToList();
                foreach (var s in thin)
                {
                    if (tips.Contains(s)) continue;
                    cut.Add(s);
                    edgeCut = true;
                }
                // rest rebuilds the kept region each time it is called: grown, back, keep polygons
                // and still-uncut thin pieces, clipped to q. It has to be a function because cut
                // changes below.
                Func<List<CarParkArea>> rest = () => CarParkClip.Intersect(
                    CarParkClip.Union(grown.Concat(back).Concat(mine).Concat(thin.Where(t => !cut.Contains(t))), 0).Select(a => a.Outer),
                    new[] { q });

                if (thin.Count > 0)
                {
                    // With no drawn outline, every tip is cut. With faces, only tips that cannot
                    // be rounded against the faced area are cut.
                    if (drawn == null)
                        cut.AddRange(tips);
                    else if (faces != null)
                    {
                        foreach (var part in tips)
                        {
                            if (TipRounds(part, q, faces, fillet, least)) continue;
                            cut.Add(part);
                        }
                    }
                    // A tip is cut where the drawn outline of what remains shows a neck beside it.
                    else if (tips.Count > 0)
                    {
                        // Otherwise tips within 1500 of a neck point on the drawn outline of what
                        // remains are cut. Cutting changes the remainder, so this repeats up to
                        // four rounds or until a round cuts nothing.
                        for (int round = 0; round < 4; round++)
                        {
                            var rim = new List<LayPt>();
                            foreach (var piece in rest())
                            {
                                var marks = drawn(NoSpikes(piece.Outer));
                                if (marks != null) rim.AddRange(NeckPoints(marks, least - 1));
                            }
                            if (rim.Count == 0) break;
                            int before = cut.Count;
                            foreach (var part in tips)
                            {
                                if (cut.Contains(part)) continue;
                                CarParkGeom.Box(part, out double gx0, out double gy0, out double gx1, out double gy1);
                                if (rim.Any(b => b.X > gx0 - 1500 && b.X < gx1 + 1500 && b.Y > gy0 - 1500 && b.Y < gy1 + 1500
                                    && (CarParkGeom.InPoly(b, part) || EdgeDist(b, part) < 1500)))
                                    cut.Add(part);
                            }
                            if (cut.Count == before) break;
                        }
                    }
                }
                if (cut.Count > 0)
                {
                    squared = true;
                    // Only when something was cut is q replaced by the hole-free remainder pieces,
                    // cleaned against q.
                    foreach (var piece in Plain(rest()))
                    {
                        var sh = NoSpikes(piece.Outer, q);
                        if (sh.Count >= 3) polys.Add(sh);
                    }
                }
            }
            if (!squared)
                polys.Add(q);

            // A neck the drawn outline shows is cut across, and each side is cut again in turn.
            bool split = false;
            // The drawn-neck split runs only at depths below 3, and at depth 0 only after an edge
            // cut.
            if (drawn != null && depth < 3 && (edgeCut || depth > 0))
                foreach (var p in polys.ToList())
                {
                    var marks = drawn(p);
                    if (marks == null) continue;
                    // Looks for the narrowest drawn width below least between points at least 2600
                    // apart along the outline, sampled every 100.
                    var neck = Neck(marks, out _, out var pa, out var pb, 2600, 100, least);
                    if (neck >= least - 1 || double.IsInfinity(neck)) continue;
                    var ax = pb - pa;
                    double axl = ax.Length;
                    if (axl < 1) continue;
                    ax *= 1 / axl;
                    // hg is half a unit normal, so the rectangle from pa - 100 to pb + 100 is 1
                    // wide. Offset by apart + 10, it becomes a band about least + 21 wide across
                    // the neck.
                    var hg = new LayPt(-ax.Y, ax.X) * 0.5;
                    var gap = CarParkClip.Offset(new List<LayPt> { pa - ax * 100 - hg, pb + ax * 100 - hg,
                                      pb + ax * 100 + hg, pa - ax * 100 + hg }, apart + 10, false, 0.02);
                    var book = gap.Select(a => (IList<LayPt>)a.Outer).ToList();
                    var sp = CarParkClip.Difference(new[] { p }, book);
                    // The band must split p into at least two pieces, or p is left whole.
                    if (sp.Count < 2) continue;
                    polys.Remove(p); split = true;
                    // The band's overlap with p becomes a cut-off piece.
                    foreach (var inI in CarParkClip.Intersect(new[] { p }, book)) cut.Add(inI.Outer);
                    foreach (var part in Plain(sp))
                    {
                        var sh = NoSpikes(part.Outer, p);
                        if (sh.Count < 3) continue;
                        if (CarParkGeom.SignedArea(sh) < 0) sh.Reverse();
                        var branch = new List<List<LayPt>>();
                        // Each side is cut again one level deeper; a side with nothing more to cut
                        // is kept whole.
                        if (!Part(sh, least, mine, drawn, faces, fillet, depth + 1, branch, cut)) branch.Add(sh);
                        polys.AddRange(branch);
                    }
                }

            // Returns false, with nothing added, when no edge cut happened and no neck was split.
            if (!squared && !split) return false;
            parts.AddRange(polys);
            cutOut.AddRange(cut);
            return true;
        }

        /// <summary>
        /// The narrowest inside width of the drawn island between two points at least <paramref name="apart"/>
        /// apart along its outline, with the midpoint in <paramref name="at"/>.
        /// </summary>
        public static double Neck(CarParkIslandBlock.Rounded drawn, out LayPt at, double apart = 2600, double step = 100)
            => Neck(drawn, out at, out _, out _, apart, step, double.PositiveInfinity);

        /// <summary>
        /// As <see cref="Neck(CarParkIslandBlock.Rounded, out LayPt, double, double)"/>, also handing back the two points
        /// it measures between. Only widths under <paramref name="cap"/> are looked for; when none is found the result
        /// is infinity.
        /// </summary>
        public static double Neck(CarParkIslandBlock.Rounded drawn, out LayPt at, out LayPt pa, out LayPt pb,
            double apart = 2600, double step = 100, double cap = double.PositiveInfinity)
        {
            pb = pa = at = default;
            // The drawn outline is sampled to a polygon at 5.0 and then resampled below.
            var poly = CarParkIslandBlock.Sample(drawn, 5.0);
            var D = new List<LayPt>();
            var Lc = new List<double>();
            double acc = 0;
            int m = poly.Count;
            for (int i = 0; i < m; i++)
            {
                var p1 = poly[i];
                var p2 = poly[(i + 1) % m];
                double seg = CarParkGeom.Dist(p1, p2);
                // Each edge is split into ceil(seg/step) pieces, at least one. D holds the points
                // and Lc their outline distance, and acc ends as the perimeter.
                for (int s = System.Math.Max(1, (int)System.Math.Ceiling(seg / step)), j = 0; j < s; j += 1)
                {
                    D.Add(p1 + (p2 - p1) * (j / (double)s));
                    Lc.Add(acc + seg * j / s);
                }
                acc += seg;
            }
            // best starts at the cap, so only widths strictly below it are recorded.
            double best = cap;
            int n = D.Count;
            LayPt bestAt = default, bestA = default, bestB = default;
            Action<int, int> look = (i, j) =>
            {
                double d1 = System.Math.Abs(Lc[j] - Lc[i]);
                // The two points must be at least apart along the outline in both directions round
                // it.
                if (d1 < apart) return;
                if (acc - d1 < apart) return;
                double dx = D[i].X - D[j].X, dy = D[i].Y - D[j].Y;
                double dd = dx * dx + dy * dy;
                if (dd >= best * best) return;
                var mid = (D[i] + D[j]) * 0.5;
                // A chord counts if its midpoint is inside the outline, or if the points are
                // within 50, since then the midpoint test is unreliable.
                if (dd < 2500 || CarParkGeom.InPoly(mid, poly)) { best = System.Math.Sqrt(dd); bestAt = mid; bestA = D[i]; bestB = D[j]; }
            };
            // Without a cap every pair is tried, at cost quadratic in the sample count; the result
            // may still be infinity.
            if (double.IsInfinity(cap))
            {
                for (int i = 0; i < n; i++)
                    for (int j = i + 1; j < n; j++) look(i, j);
                at = bestAt; pa = bestA; pb = bestB;
                return best;
            }
            // With a cap, only pairs in neighbouring cells of cap size can be closer than cap.
            var bucket = new System.Collections.Generic.Dictionary<long, List<int>>();
            // Cells the size of the cap mean that any pair closer than the cap lies in the same or
            // an adjacent cell, so only nine cells are searched per point.
            Func<double, long> f = v => (long)System.Math.Floor(v / cap);
            for (int i = 0; i < n; i++)
            {
                long k = f(D[i].X) * 1000003 + f(D[i].Y);
                if (!bucket.TryGetValue(k, out var list)) bucket[k] = list = new List<int>();
                list.Add(i);
            }
            for (int i = 0; i < n; i++)
            {
                long bx = f(D[i].X), by = f(D[i].Y);
                for (long a = -1; a <= 1; a++)
                    for (long c = -1; c <= 1; c++)
                        if (bucket.TryGetValue((bx + a) * 1000003 + (by + c), out var list))
                            foreach (int j in list) if (j > i) look(i, j);
            }
            at = bestAt; pa = bestA; pb = bestB;
            // With nothing below the cap, at, pa and pb stay at their defaults and infinity is
            // returned.
            if (best < cap) return best;
            return double.PositiveInfinity;
        }

        /// <summary>
        /// The midpoints of every inside width under <paramref name="lim"/> between points at least
        /// <paramref name="apart"/> apart along the outline, at most one per 500 cell.
        /// </summary>
        static List<LayPt> NeckPoints(CarParkIslandBlock.Rounded drawn, double lim, double apart = 2600, double step = 100)
        {
            // Samples the outline as Neck does, then reports every qualifying chord midpoint
            // instead of only the narrowest.
            var poly = CarParkIslandBlock.Sample(drawn, 5.0);
            var here = new List<LayPt>();
            var seen = new System.Collections.Generic.HashSet<long>();
            var D = new List<LayPt>();
            var Lc = new List<double>();
            double acc = 0;
            int m = poly.Count;
            for (int i = 0; i < m; i++)
            {
                var p1 = poly[i];
                var p2 = poly[(i + 1) % m];
                double seg = CarParkGeom.Dist(p1, p2);
                for (int s = System.Math.Max(1, (int)System.Math.Ceiling(seg / step)), j = 0; j < s; j += 1)
                {
                    D.Add(p1 + (p2 - p1) * (j / (double)s));
                    Lc.Add(acc + seg * j / s);
                }
                acc += seg;
            }
            int n = D.Count;
            var bucket = new System.Collections.Generic.Dictionary<long, List<int>>();
            // Cells of size lim, so the nine-cell search finds every pair closer than lim.
            Func<double, long> f = v => (long)System.Math.Floor(v / lim);
            for (int i = 0; i < n; i++)
            {
                long k = f(D[i].X) * 1000003 + f(D[i].Y);
                if (!bucket.TryGetValue(k, out var list)) bucket[k] = list = new List<int>();
                list.Add(i);
            }
            for (int i = 0; i < n; i++)
            {
                long bx = f(D[i].X), by = f(D[i].Y);
                for (long a = -1; a <= 1; a++)
                    for (long c = -1; c <= 1; c++)
                        if (bucket.TryGetValue((bx + a) * 1000003 + (by + c), out var list))
                            foreach (int j in list)
                            {
                                // Each unordered pair is taken only once, from its lower index.
                                if (j <= i) continue;
                                double d1 = System.Math.Abs(Lc[j] - Lc[i]);
                                if (d1 < apart || acc - d1 < apart) continue;
                                double dx = D[i].X - D[j].X, dy = D[i].Y - D[j].Y;
                                double dd = dx * dx + dy * dy;
                                if (dd >= lim * lim) continue;
                                // One point per 500 cell keeps the samples of one neck from piling up.
                                var mid = (D[i] + D[j]) * 0.5;
                                // The 500 cell of a midpoint is marked only when a point is
                                // accepted there. Example: chords at (1200, 300) and (1450, 100)
                                // share cell (2, 0), so only the first is kept.
                                long key = (long)System.Math.Floor(mid.X / 500) * 1000003 + (long)System.Math.Floor(mid.Y / 500);
                                if (seen.Contains(key)) continue;
                                if (dd < 2500 || CarParkGeom.InPoly(mid, poly))
                                {
                                    seen.Add(key);
                                    here.Add(mid);
                                }
                            }
            }
            return here;
        }

        /// <summary>
        /// Removes spikes, then shallow concave notches with a short edge, and clips the result to
        /// <paramref name="within"/>, keeping the largest piece.
        /// </summary>
        private static List<LayPt> NoSpikes(IList<LayPt> p0, IList<LayPt> within)
        {
            // The plain overload first cleans the outline and removes short edges and
            // near-reversals.
            var p = NoSpikes(p0);
            if (within == null || p.Count < 3) return p;
            // Positive winding makes the negative turns below concave.
            if (CarParkGeom.SignedArea(p) < 0) p.Reverse();
            for (int i = 0; i < p.Count && p.Count > 3; i++)
            {
                var prev = p[(i - 1 + p.Count) % p.Count];
                var cur = p[i]; var next = p[(i + 1) % p.Count];
                var d1 = cur - prev; var d2 = next - cur;
                double l1 = d1.Length, l2 = d2.Length;
                if (l1 < 1e-6 || l2 < 1e-6) continue;
                double turn = System.Math.Atan2(d1.Cross(d2), d1.Dot(d2)) * 180 / System.Math.PI;
                // Removes vertices with a slight concave turn (0.3° to 12°) where either edge is
                // under 3000, in a single forward pass.
                if (turn < -0.3 && turn > -12 && (l1 < 3000 || l2 < 3000)) { p.RemoveAt(i); i--; }
            }
            // The result is clipped to within and the largest piece kept; with no overlap an empty
            // list is returned.
            var largest = CarParkClip.Intersect(new[] { p }, new[] { within })
                .OrderByDescending(a => CarParkClip.Area(a)).FirstOrDefault();
            if (largest != null) return CarParkGeom.Clean(largest.Outer, 1);
            return new List<LayPt>();
        }

        /// <summary>Removes short edges and near-collinear backtracks.</summary>
        private static List<LayPt> NoSpikes(IList<LayPt> p0)
        {
            // Clean at 1, then up to eight passes while more than three points remain.
            var p = CarParkGeom.Clean(p0, 1);
            for (int pass = 0; pass < 8 && p.Count > 3; pass++)
            {
                bool any = false;
                for (int i = 0; i < p.Count && p.Count > 3; i++)
                {
                    var prev = p[(i - 1 + p.Count) % p.Count];
                    var cur = p[i]; var next = p[(i + 1) % p.Count];
                    var d1 = cur - prev; var d2 = next - cur;
                    double l1 = d1.Length, l2 = d2.Length;
                    // Operator precedence makes this: either edge under 1, or a reversal whose
                    // sine is below 0.02 (about 1.15° off straight back).
                    if (l1 < 1 || l2 < 1 || d1.Dot(d2) < 0 && System.Math.Abs(d1.Cross(d2)) < 0.02 * l1 * l2)
                    {
                        p.RemoveAt(i); i--; any = true;
                    }
                }
                if (!any) break;
            }
            return p;
        }

        /// <summary>
        /// True when the sharp vertex <paramref name="i"/> of <paramref name="q"/> points into the faced area,
        /// is not on a corner of it, and can be rounded with a fillet of at least half <paramref name="least"/>.
        /// </summary>
        private static bool TipRoundsAt(List<LayPt> q, int i, Func<LayPt, bool> faces, double fillet, double least)
        {
            int n = q.Count;
            var prev = q[(i - 1 + n) % n]; var v = q[i]; var next = q[(i + 1) % n];
            var d1 = v - prev; var d2 = next - v;
            double l1 = d1.Length, l2 = d2.Length;
            if (l1 < 1e-6 || l2 < 1e-6) return false;
            double turn = System.Math.Atan2(d1.Cross(d2), d1.Dot(d2));
            // The difference of the unit edge directions points out of the island along the
            // corner's bisector.
            var outward = d1 * (1 / l1) - d2 * (1 / l2);
            if (outward.Length < 1e-9) return false;
            outward *= 1 / outward.Length;
            // The point 600 out along that direction must be in the faced area.
            if (!faces(v + outward * 600)) return false;
            if (OnACorner(v, q, faces)) return false;
            // The fillet that fits is limited by half the shorter edge over tan(turn/2). Example:
            // turn 120° with edges of 3000 gives 1500/1.732 ≈ 866; with fillet 1000 and least 1500
            // this passes, since 866 ≥ 750.
            return System.Math.Min(fillet, System.Math.Min(l1, l2) / 2 / System.Math.Tan(turn / 2)) >= least / 2;
        }

        /// <summary>True when some point 200 around <paramref name="v"/>, outside <paramref name="q"/>, is not faced.</summary>
        private static bool OnACorner(LayPt v, List<LayPt> q, Func<LayPt, bool> faces)
        {
            // Tries 16 points at 22.5° steps, 200 from v.
            for (int k = 0; k < 16; k++)
            {
                double ang = k * System.Math.PI / 8;
                var c = new LayPt(v.X + 200 * System.Math.Cos(ang), v.Y + 200 * System.Math.Sin(ang));
                // A point outside q, at least 20 clear of its edges, that is not faced means v
                // sits on a corner of the faced area.
                if (!CarParkGeom.InPoly(c, q) && EdgeDist(c, q) >= 20 && !faces(c)) return true;
            }
            return false;
        }

        /// <summary>
        /// As <see cref="TipRoundsAt"/> for the first sharp vertex of <paramref name="q"/> lying in <paramref name="part"/>.
        /// </summary>
        private static bool TipRounds(List<LayPt> part, List<LayPt> q, Func<LayPt, bool> faces, double fillet, double least)
        {
            int n = q.Count;
            CarParkGeom.Box(part, out double x0, out double y0, out double x1, out double y1);
            for (int i = 0; i < n; i++)
            {
                var v = q[i];
                // Vertices of q outside part's box (grown by 1) are skipped before the exact test.
                if (v.X < x0 - 1 || v.X > x1 + 1 || v.Y < y0 - 1 || v.Y > y1 + 1) continue;
                if (!CarParkGeom.InPoly(v, part) && EdgeDist(v, part) > 1) continue;
                var prev = q[(i - 1 + n) % n]; var next = q[(i + 1) % n];
                var d1 = v - prev; var d2 = next - v;
                double l1 = d1.Length, l2 = d2.Length;
                if (l1 < 1e-6 || l2 < 1e-6) continue;
                double turn = System.Math.Atan2(d1.Cross(d2), d1.Dot(d2));
                // Only a convex vertex with an interior angle under NeckCornerDeg counts; the
                // first such vertex decides the answer.
                if (turn <= 0 || System.Math.PI - turn >= NeckCornerDeg * System.Math.PI / 180) continue;
                var outward = d1 * (1 / l1) - d2 * (1 / l2);
                if (outward.Length < 1e-9) return false;
                outward *= 1 / outward.Length;
                if (!faces(v + outward * 600)) return false;
                if (OnACorner(v, q, faces)) return false;
                return System.Math.Min(fillet, System.Math.Min(l1, l2) / 2 / System.Math.Tan(turn / 2)) >= least / 2;
            }
            return false;
        }

        /// <summary>True when <paramref name="part"/> holds exactly one corner of <paramref name="q"/> and it is sharp.</summary>
        private static bool Tip(List<LayPt> part, List<LayPt> q)
        {
            int n = q.Count;
            int corners = 0;
            bool sharp = false;
            CarParkGeom.Box(part, out double x0, out double y0, out double x1, out double y1);
            for (int i = 0; i < n; i++)
            {
                var v = q[i];
                if (v.X < x0 - 1 || v.X > x1 + 1 || v.Y < y0 - 1 || v.Y > y1 + 1) continue;
                if (!CarParkGeom.InPoly(v, part) && EdgeDist(v, part) > 1) continue;
                var d1 = v - q[(i - 1 + n) % n]; var d2 = q[(i + 1) % n] - v;
                if (d1.Length < 1e-6 || d2.Length < 1e-6) continue;
                double turn = System.Math.Atan2(d1.Cross(d2), d1.Dot(d2)) * 180 / System.Math.PI;
                // Turns under 0.5° either way are not corners.
                if (System.Math.Abs(turn) < 0.5) continue;
                corners++;
                if (turn > 0 && 180 - turn < NeckCornerDeg) sharp = true;
            }
            // Returns true only when part holds exactly one corner of q and that corner is sharp.
            return corners == 1 && sharp;
        }

        /// <summary>Areas without holes: each hole is grown a millimetre and cut through to the outside.</summary>
        private static List<CarParkArea> Plain(List<CarParkArea> areas)
        {
            var outs = new List<CarParkArea>();
            foreach (var area in areas)
            {
                // Areas without holes pass through unchanged.
                if (area.Holes.Count == 0) { outs.Add(area); continue; }
                var grown = area.Holes.SelectMany(h => CarParkClip.Offset(h, 1, false, 0.02)).Select(x => (IList<LayPt>)x.Outer).ToList();
                // Each hole is grown by 1 and cut from the outer loop; only each result's outer
                // loop is kept, so any hole it still reports is dropped.
                foreach (var f in CarParkClip.Difference(new[] { area.Outer }, grown))
                    outs.Add(new CarParkArea { Outer = f.Outer });
            }
            return outs;
        }

        /// <summary>
        /// True when <paramref name="part"/> holds only convex, not sharp corners of <paramref name="q"/> turning
        /// 109 degrees or less in all, and lies wholly within <paramref name="reach"/> of the opened edges.
        /// </summary>
        private static bool Shaving(List<LayPt> part, List<LayPt> q, List<LayPt[]> openEdges, double reach)
        {
            int n = q.Count;
            double total = 0;
            int count = 0;
            CarParkGeom.Box(part, out double x0, out double y0, out double x1, out double y1);
            for (int i = 0; i < n; i++)
            {
                var v = q[i];
                if (v.X < x0 - 1 || v.X > x1 + 1 || v.Y < y0 - 1 || v.Y > y1 + 1) continue;
                if (!CarParkGeom.InPoly(v, part) && EdgeDist(v, part) > 1) continue;
                var d1 = v - q[(i - 1 + n) % n]; var d2 = q[(i + 1) % n] - v;
                if (d1.Length < 1e-6 || d2.Length < 1e-6) continue;
                double turn = System.Math.Atan2(d1.Cross(d2), d1.Dot(d2)) * 180 / System.Math.PI;
                // Any concave vertex of q in part means it is not a shaving.
                if (turn < -0.5) return false;
                // A sharp corner (interior under 71.5°) is not a shaving either.
                if (180 - turn < 71.5) return false;
                total += System.Math.Max(0, turn);
                count++;
            }
            // Example: one right-angle corner totals 90 and may be a shaving; two right angles
            // total 180 and cannot.
            if (count == 0 || total > 109) return false;
            foreach (var pt in part)
            {
                double near = double.MaxValue;
                foreach (var edge in openEdges)
                {
                    near = System.Math.Min(near, CarParkGeom.SegDist(pt, edge[0], edge[1]));
                    // The edge search stops as soon as one edge is within reach, since only that
                    // bound matters.
                    if (near <= reach) break;
                }
                if (near > reach) return false;
            }
            return true;
        }

        /// <summary>
        /// Least distance from v to any edge of p; double.MaxValue for an empty p.
        /// </summary>
        private static double EdgeDist(LayPt v, IList<LayPt> p)
        {
            double best = double.MaxValue;
            for (int i = 0; i < p.Count; i++)
                best = System.Math.Min(best, CarParkGeom.SegDist(v, p[i], p[(i + 1) % p.Count]));
            return best;
        }

        /// <summary>The length of the outline of <paramref name="a"/> that lies within <paramref name="tol"/> of <paramref name="b"/>.</summary>
        internal static double NearLength(IList<LayPt> a, IList<LayPt> b, double tol)
        {
            double total = 0;
            for (int i = 0; i < a.Count; i++)
            {
                var p1 = a[i];
                var p2 = a[(i + 1) % a.Count];
                double len = CarParkGeom.Dist(p1, p2);
                // Each edge is split into pieces of at most 100, and each piece is tested at its
                // midpoint. Example: an edge of 250 gives three pieces of about 83.3.
                for (int steps = System.Math.Max(1, (int)System.Math.Ceiling(len / 100)), s = 0; s < steps; s++)
                {
                    var pt = p1 + (p2 - p1) * ((s + 0.5) / steps);
                    double near = double.MaxValue;
                    // The search over b's edges stops once a sample is known to be within tol.
                    for (int j = 0; j < b.Count && near > tol; j++)
                        near = System.Math.Min(near, CarParkGeom.SegDist(pt, b[j], b[(j + 1) % b.Count]));
                    if (near <= tol) total += len / steps;
                }
            }
            return total;
        }

        /// <summary>The least distance between the outlines of two polygons.</summary>
        internal static double Gap(IList<LayPt> a, IList<LayPt> b)
        {
            double best = double.MaxValue;
            // Vertex-to-edge distances are taken both ways, so cost grows with the product of the
            // vertex counts.
            for (int i = 0; i < a.Count; i++)
                for (int j = 0; j < b.Count; j++)
                    best = System.Math.Min(best, CarParkGeom.SegDist(a[i], b[j], b[(j + 1) % b.Count]));
            for (int i = 0; i < b.Count; i++)
                for (int j = 0; j < a.Count; j++)
                    best = System.Math.Min(best, CarParkGeom.SegDist(b[i], a[j], a[(j + 1) % a.Count]));
            return best;
        }

        /// <summary>
        /// Trims islands that cross or come within a metre of the site outline back to its largest piece inside.
        /// Returns the number trimmed.
        /// </summary>
        public static int KeepInside(List<CarParkPiece> P, CarParkIslandBlock.Rounded outline)
        {
            // A null outline or one under three points changes nothing.
            if (outline == null || outline.Pts.Count < 3) return 0;

            // Bulged edges are run out into points within 2 of the true arc.
            var fine = Fine(outline, 2.0);
            int cut = 0;
            for (int i = 0; i < P.Count; i++)
            {
                // An island counts as clear when every vertex is inside and none comes within 1000
                // of the outline; such islands are skipped.
                if (!Roles.Contains(P[i].Role) || P[i].Q == null || P[i].Q.Count < 3) continue;
                // An island wholly inside and clear of the outline is left alone
                if (P[i].Q.All(v => CarParkGeom.InPoly(v, fine)))
                {
                    bool touches = false;
                    foreach (var v in P[i].Q)
                    { for (int n = 0; n < fine.Count && !touches; n++) if (CarParkGeom.SegDist(v, fine[n], fine[(n + 1) % fine.Count]) < 1000) touches = true; if (touches) break; }
                    if (!touches) continue;
                }
                var trimmed0 = CarParkClip.Difference(new[] { P[i].Q }, new[] { fine })
                    .Sum(x => CarParkClip.Area(x));
                // Less than 1000 mm² outside leaves the island unchanged.
                if (trimmed0 < 1e3) continue;
                var fell = CarParkClip.Intersect(new[] { P[i].Q }, new[] { fine });
                if (fell.Count == 0) continue;
                // Only the largest inside piece is kept; any other inside pieces are discarded
                // rather than added as new pieces.
                var inner = fell.OrderByDescending(x => CarParkClip.Area(x)).First();
                P[i] = new CarParkPiece { Role = P[i].Role, Id = P[i].Id, Row = P[i].Row, Q = CarParkGeom.Clean(inner.Outer, 0.5) };
                cut++;
            }
            return cut;
        }

        /// <summary>
        /// Splits an area across any hole that holds another piece until no such hole is left, adding the
        /// number of holes to <paramref name="holes"/>. Returns the outer loops.
        /// </summary>
        static List<List<LayPt>> NoHoles(CarParkArea a, List<CarParkPiece> others, ref int holes)
        {
            var outs = new List<List<LayPt>>();
            // Adds every hole of the area to the count, including holes that are never cut.
            holes = holes + a.Holes.Count;
            var stack = new Stack<CarParkArea>();
            stack.Push(a);
            // Areas are split depth-first, with at most 64 areas popped.
            for (int pass = 0; stack.Count > 0 && pass < 64; pass++)
            {
                var area = stack.Pop();
                // A hole is cut open only if it holds the centroid of another piece.
                var hit = area.Holes.Where(h =>
                    others.Any(p => CarParkGeom.BoxesMeet(h, p.Q, 0) && CarParkGeom.InPoly(CarParkGeom.Centroid(p.Q), h))).ToList();
                if (hit.Count == 0)
                {
                    outs.Add(area.Outer); continue;
                }
                CarParkGeom.Box(hit[0], out double hx0, out double hy0, out double hx1, out double hy1);
                CarParkGeom.Box(area.Outer, out double ax0, out double ay0, out double ax1, out double ay1);
                // The cut runs across the hole's longer side, through its middle. Example: a hole
                // 4000 wide and 1000 tall gets a vertical cut at its mid x, which splits it so
                // that each half opens to the outside.
                bool wide = hx1 - hx0 >= hy1 - hy0;
                double mid = wide ? (hx0 + hx1) / 2 : (hy0 + hy1) / 2;
                // The half rectangles overshoot the area's box by 1 on the outer sides, so no
                // sliver is lost there.
                var half1 = wide ? CarParkGeom.Rect(ax0 - 1, ay0 - 1, mid, ay1 + 1) : CarParkGeom.Rect(ax0 - 1, ay0 - 1, ax1 + 1, mid);
                var half2 = wide ? CarParkGeom.Rect(mid, ay0 - 1, ax1 + 1, ay1 + 1) : CarParkGeom.Rect(ax0 - 1, mid, ax1 + 1, ay1 + 1);
                foreach (var s in new[] { half1, half2 })
                    foreach (var piece in CarParkClip.Intersect(new[] { area.Outer }, new[] { s }))
                        foreach (var left in CarParkClip.Difference(new[] { piece.Outer }, area.Holes.Select(x => (IList<LayPt>)x)))
                            stack.Push(left);
            }
            return outs;
        }

        /// <summary>
        /// The union of <paramref name="polys"/> as cleaned, straightened outer loops larger than 0.01 m².
        /// </summary>
        public static List<List<LayPt>> Union(IList<IList<LayPt>> polys, double tol = 2)
        {
            // Loops must have a signed area above 10000 mm² (0.01 m²); loops with negative signed
            // area are dropped too.
            const double Floor = 10000;
            var outs = new List<List<LayPt>>();
            var cut = CarParkClip.Union(polys, tol);
            foreach (var a in cut)
            {
                var q = Straighten(CarParkGeom.Clean(a.Outer, 0.5));
                if (q.Count < 3 || CarParkGeom.SignedArea(q) <= Floor) continue;
                outs.Add(q);
            }
            return outs;
        }

        /// <summary>Whether <paramref name="poly"/> takes a car that is <paramref name="w"/> by <paramref name="l"/>, in either way round.</summary>
        public static bool Fits(IList<LayPt> poly, double w, double l, double tol = 30)
        {
            if (poly == null || poly.Count < 3) return false;
            // Swaps w and l so w is the shorter side.
            if (w > l) { double bp = w; w = l; l = bp; }  // in either way round
            // Both sides lose the tolerance, down to a minimum of 1. Example: 1500 × 2500 becomes
            // 1470 × 2470, so the area must be at least 3,630,900.
            double needW = System.Math.Max(1, w - tol);
            double needL = System.Math.Max(1, l - tol);

            if (CarParkGeom.Area(poly) < needW * needL) return false;  // the cheap no first

            // Tried along the longest edge directions first.
            int m = poly.Count;
            // Candidate directions come from edges of 200 or more. Angles are folded modulo 90°,
            // since a box aligned to an edge is also aligned to its perpendicular.
            var sides = new List<double[]>();
            for (int i = 0; i < m; i++)
            {
                var dir = poly[(i + 1) % m] - poly[i];
                double len = dir.Length;
                if (len < 200) continue;
                double ang = System.Math.Atan2(dir.Y, dir.X);
                const double quad = System.Math.PI / 2;
                ang = ((ang % quad) + quad) % quad;
                // Edges within 0.02 rad of a listed direction, including across the 0/90° wrap,
                // add their length to it.
                var hit = sides.FirstOrDefault(x => System.Math.Abs(x[0] - ang) < 0.02 || System.Math.Abs(x[0] - ang) > quad - 0.02);
                if (hit != null) { hit[1] += len; continue; }  // one run of edge drawn as several segments
                sides.Add(new[] { ang, len });
            }
            // With no long edge, only the axis direction is tried.
            if (sides.Count == 0) sides.Add(new double[] { 0, 1 });
            sides.Sort((x, y) => y[1].CompareTo(x[1]));
            // The four directions with the most edge length are tried.
            foreach (var w01 in sides.Take(4))
            {
                // Rotating by minus the angle puts the chosen direction along x.
                double co = System.Math.Cos(-w01[0]), si = System.Math.Sin(-w01[0]);
                var n = new List<LayPt>(poly.Count);
                foreach (var p in poly) n.Add(new LayPt(p.X * co - p.Y * si, p.X * si + p.Y * co));
                CarParkGeom.Box(n, out double bx0, out double by0, out double bx1, out double by1);
                double bw = bx1 - bx0, bh = by1 - by0;
                // The box in this orientation must already exceed the needed sides.
                if (System.Math.Min(bw, bh) < needW || System.Math.Max(bw, bh) < needL) continue;
                // A shape filling 99.5% of its box is a rectangle, so it fits.
                if (CarParkGeom.Area(poly) >= 0.995 * bw * bh) return true;  // a clean rectangle needs no grid at all

                // Rasterise the shape and look for a fully covered block of cells.
                double cd = System.Math.Max(40, System.Math.Min(needW / 4, System.Math.Sqrt(bw * bh / 20000)));
                // The cell size is at least 40 and at most needW/4, aiming at about 20000 cells.
                // Example: a 3000 × 5000 box gives sqrt(750) ≈ 27.4, raised to 40, so the grid has
                // 75 by 125 cells.
                int cols = System.Math.Max(1, (int)System.Math.Ceiling(bw / cd));
                int rows = System.Math.Max(1, (int)System.Math.Ceiling(bh / cd));
                var ps = new int[cols + 1, rows + 1];
                var xs = new List<double>();
                for (int j = 0; j < rows; j++)
                {
                    // One scanline through the middle of each row; polygon edges crossing it give
                    // sorted x values in inside/outside pairs.
                    double y = by0 + (j + 0.5) * cd;
                    xs.Clear();
                    int pj = m - 1;
                    for (int i = 0; i < m; pj = i++)
                    {
                        var p1 = n[pj]; var p2 = n[i];
                        if ((p1.Y > y) != (p2.Y > y))
                            xs.Add(p1.X + (y - p1.Y) / (p2.Y - p1.Y) * (p2.X - p1.X));
                    }
                    xs.Sort();
                    var row = new bool[cols];
                    for (int k = 0; k + 1 < xs.Count; k += 2)
                    {
                        // Between each pair of crossings, only cells whose centres lie inside are
                        // marked.
                        int i1 = System.Math.Max(0, (int)System.Math.Ceiling((xs[k] - bx0) / cd - 0.5));
                        int i2 = System.Math.Min(cols - 1, (int)System.Math.Floor((xs[k + 1] - bx0) / cd - 0.5));
                        for (int i = i1; i <= i2; i++) row[i] = true;
                    }
                    // ps is a 2D prefix sum of marked cells, so the sum over any block of cells
                    // takes four lookups.
                    for (int i = 0; i < cols; i++)
                        ps[i + 1, j + 1] = ps[i, j + 1] + ps[i + 1, j] - ps[i, j] + (row[i] ? 1 : 0);
                }

                foreach (var pair in new[] { new[] { needW, needL }, new[] { needL, needW } })
                {
                    // The window is ceil(need/cd) + 1 cells, which is conservative because only
                    // cell centres are tested. Example: 1470 at a cell size of 40 needs 38 cells.
                    int w2 = (int)System.Math.Ceiling(pair[0] / cd) + 1;
                    int h2 = (int)System.Math.Ceiling(pair[1] / cd) + 1;
                    if (w2 > cols || h2 > rows) continue;
                    for (int a = 0; a + w2 <= cols; a++)
                        for (int b = 0; b + h2 <= rows; b++)
                            if (ps[a + w2, b + h2] - ps[a, b + h2] - ps[a + w2, b] + ps[a, b] == w2 * h2)
                                return true;
                }
            }
            return false;
        }

        /// <summary>Drops repeated and collinear vertices the clipper leaves behind.</summary>
        static List<LayPt> Straighten(List<LayPt> p)
        {
            // Works on a copy, making up to four passes and keeping at least three points.
            var r = new List<LayPt>(p);
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                for (int i = 0; i < r.Count && r.Count > 3; i++)
                {
                    var prev = r[(i - 1 + r.Count) % r.Count];
                    var cur = r[i]; var next = r[(i + 1) % r.Count];
                    var d1 = cur - prev; var d2 = next - cur;
                    // Straight here means the sine of the turn is under 1e-4 while moving forward;
                    // reversals are left in place.
                    bool straight = d1.Length > 1e-9 && d2.Length > 1e-9
                                    && System.Math.Abs(d1.Cross(d2)) / (d1.Length * d2.Length) < 1e-4 && d1.Dot(d2) > 0;
                    if (d1.Length < 0.5 || d2.Length < 0.5 || straight) { r.RemoveAt(i); i--; any = true; }
                }
                if (!any) break;
            }
            return r;
        }
    }
}
