/*
 * Adds parking bays to a laid-out car park after the main solve, and takes back bays that leave
 * unusable ground behind. GroundOf gathers what is occupied into Index grids plus a paved-point
 * test, and the growth passes work against them: Ends extends straight rows, Rooms lays rows
 * inside large islands, and Again lays bays facing the ring line and connector sides. RoomsBack,
 * Pockets, ThinBehind and DropCovered then remove bays, and removed quads go to L.GaveWay where
 * the pass records them. Split, Islands and Paving turn the leftover ground into island, aisle and
 * paving pieces. Each flag is ThreadStatic, so switching a pass off affects only the current
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// The fill-ons: spaces laid after the layout that the first solve never
    /// considered, and the clean-up of bays that leave unusable ground behind.
    /// EndsOff/RoomsOff/ThroatOff take individual kinds away for comparison,
    /// Off takes the end, room and repeat passes away.
    /// </summary>
    public static class CarParkFill
    {
        /// <summary>
        /// When set, Ends, Rooms and Again return 0 at once. Pockets, ThinBehind and RoomsBack do
        /// not read it.
        /// </summary>
        [ThreadStatic] internal static bool Off;
        /// <summary>
        /// A distance in millimetres used throughout: how far ahead of a bay front the pavement is
        /// probed, the sliver width in Ends, and the tolerance for edges and corners in Rooms and
        /// RoomsBack.
        /// </summary>
        internal const double Stub = 300;
        /// <summary>
        /// Read only by Ends.
        /// </summary>
        [ThreadStatic] internal static bool EndsOff;
        /// <summary>
        /// Read only by Rooms.
        /// </summary>
        [ThreadStatic] internal static bool RoomsOff;
        /// <summary>
        /// In ThinBehind, this stops aisle mouths from counting as pavement and skips the
        /// ThroatBeside test and the narrow-island and narrow-gap passes.
        /// </summary>
        [ThreadStatic] internal static bool ThroatOff;

        /// <summary>A mouth drawn past a parking circulation is wide open at that
        /// junction, so both lane edges meeting the same Y &lt;= 1 m slab says the
        /// aisle continues through it.</summary>
        private static bool AtCross(List<LayPt> mouth, IList<LayPt> aisle, List<List<LayPt>> conns)
        {
            // Only an aisle whose box is at least as wide in X as it is tall qualifies; a taller
            // aisle, or a null connector list, gives false.
            double ax0, ay0, ax1, ay1;
            CarParkGeom.Box(aisle, out ax0, out ay0, out ax1, out ay1);
            if (ax1 - ax0 < ay1 - ay0 || conns == null) return false;
            double mx0, my0, mx1, my1;
            CarParkGeom.Box(mouth, out mx0, out my0, out mx1, out my1);
            // The mouth lies on the low end when its right edge is within 1 mm of the aisle's left
            // edge. Example: aisle x 0..50000, mouth x −15000..0, so end = 0.
            double end = mx1 <= ax0 + 1 ? ax0 : ax1;
            foreach (var c in conns)
            {
                double lo, hi;
                // The slab is trimmed 1 mm inside the aisle's Y range, and a connector must span
                // the chosen end within 1 mm. A connector covering x −3000..3000 there spans end
                // 0, so the mouth counts as an open crossing.
                if (c != null && c.Count >= 3 &&
                    CarParkGeom.XRangeInSlab(c, ay0 + 1, ay1 - 1, out lo, out hi) &&
                    lo <= end + 1 && hi >= end - 1)
                    return true;
            }
            return false;
        }

        /// <summary>The parking's outer line that the solve measured from, with a
        /// bend's actual tip swung out over the line its piece had to leave out.</summary>
        internal static List<LayPt> RingLine(CarParkLayout L)
        {
            // Works on a copy, so L.RingInner is left unchanged. Bends are applied one after
            // another, and each lookup runs on the line as already rewritten.
            var line = new List<LayPt>(L.RingInner);
            foreach (var b in L.Bends)
            {
                // The whole fan of arc points goes in place of the joint vertex,
                // ordered onto the line side they meet.
                if (b.Tip == null || b.Tip.Count < 4) continue;
                // The joint is the first vertex within 1 mm of Tip[0]. A bend whose tip matches no
                // vertex is skipped.
                int joint = line.FindIndex(v => CarParkGeom.Dist(v, b.Tip[0]) < 1);
                if (joint < 0) continue;
                var arc = new List<LayPt>();
                // Tip[0] itself is left out, because it is the joint being replaced. The rest of
                // the tip is taken in reverse.
                for (int i = b.Tip.Count - 1; i >= 1; i--) arc.Add(b.Tip[i]);
                // If the arc's first point is farther than its last from the vertex before the
                // joint, the arc is flipped. The result runs from the preceding vertex's side
                // towards the following one.
                if (CarParkGeom.Dist(arc[0], line[(joint - 1 + line.Count) % line.Count]) >
                    CarParkGeom.Dist(arc[arc.Count - 1], line[(joint - 1 + line.Count) % line.Count]))
                    arc.Reverse();
                // The single joint vertex is swapped for the whole arc, so later indices shift by
                // arc.Count − 1.
                line.RemoveAt(joint);
                line.InsertRange(joint, arc);
            }
            return line;
        }

        /// <summary>The two slabs of <paramref name="reach"/> off either short end
        /// of a lane rectangle.</summary>
        private static IEnumerable<List<LayPt>> Mouths(IList<LayPt> rect, double reach)
        {
            // A box at least as wide as it is tall is treated as running along X, so a square gets
            // left and right slabs. The low-end slab is always yielded first.
            double x0, y0, x1, y1;
            CarParkGeom.Box(rect, out x0, out y0, out x1, out y1);
            if (x1 - x0 >= y1 - y0)
            {
                yield return CarParkGeom.Rect(x0 - reach, y0, x0, y1);
                yield return CarParkGeom.Rect(x1, y0, x1 + reach, y1);
            }
            else
            {
                yield return CarParkGeom.Rect(x0, y0 - reach, x1, y0);
                yield return CarParkGeom.Rect(x0, y1, x1, y1 + reach);
            }
        }

        // ----------------------------------------------------- the ground

        private sealed class Ground
        {
            /// <summary>
            /// The ground a bay may stand on: the inner ring in a zones layout, otherwise the site
            /// in frame coordinates.
            /// </summary>
            public CarParkRegion Region;
            /// <summary>
            /// Polygons a new bay may not overlap: laid bays, lanes, bends, extras, aisle and
            /// connector mouths, and the throat and its extension.
            /// </summary>
            public Index Taken;
            /// <summary>
            /// The subset of Taken that ThinAfter treats as filled ground. Mouths and the throat
            /// extension go only into Taken.
            /// </summary>
            public Index Solid;
            /// <summary>
            /// True where a bay front may open. In zones this is the band between the two rings
            /// outside ring islands; otherwise it is any aisle, connector, bend region or throat.
            /// </summary>
            public Func<LayPt, bool> Paved;
            /// <summary>
            /// Set only when the family is "zones" and both ring lines exist.
            /// </summary>
            public bool Zones;
        }

        /// <summary>What is taken, what is solid and what is paved, shared by the
        /// passes that add bays.</summary>
        private static Ground GroundOf(CarParkContext c, CarParkLayout L)
        {
            // W here is P.BayL, the bay length. Mouth reach and the throat extension scale from
            // it.
            var P = c.P;
            CarParkFrame F = L.Frame;
            double W = P.BayL;
            // Zones needs both ring lines. Without them the site region is used, even when the
            // family is "zones".
            bool zones = L.Family == "zones" && L.RingInner != null && L.RingOuter != null;
            CarParkRegion Rfs = c.Site.To(F);
            CarParkRegion Rg = zones ? new CarParkRegion(L.RingInner, null) : Rfs;
            var taken = new Index();
            var solid = new Index();
            // Adds one polygon to Taken and Solid together.
            Action<IList<LayPt>> vLoose = q =>
            {
                taken.Add(q);
                solid.Add(q);
            };
            // Skipped slots are left out, so a rejected bay does not block new bays.
            foreach (var bucket in new[] { L.Rows, L.EdgeRows })
                foreach (var r in bucket)
                    foreach (var s in r.Slots)
                        if (s.Q != null && s.T != "skipgone" && s.T != "skip")
                            // a bay whose working was rejected is not a conflict
                            vLoose(s.Q);
            foreach (var a in L.Aisles) vLoose(a);
            foreach (var c2 in L.Conns) vLoose(c2);
            foreach (var s in L.Strips) vLoose(s);
            foreach (var b in L.Bends) { vLoose(b.Region); vLoose(b.Fill); vLoose(b.Middle); vLoose(b.Corner); }
            // Extras are mapped into the frame with F.ToFrame. Every other collection is added as
            // stored.
            foreach (var e in L.Extra) vLoose(F.ToFrame(e));
            // A bay mouth and the walk it leads into are part of the working at
            // every junction, so nothing else lands on them. A mouth past an
            // open intersection is skipped.
            foreach (var a in L.Aisles)
                foreach (var m in Mouths(a, 3 * W))
                {
                    // A mouth that opens onto a crossing is left free, so bays can still be laid
                    // across an open intersection.
                    if (AtCross(m, a, L.Conns)) continue;
                    taken.Add(m);
                }
            // Every connector mouth is blocked; AtCross is not consulted for connectors.
            foreach (var c2 in L.Conns)
                foreach (var m in Mouths(c2, 3 * W))
                    taken.Add(m);
            // Beyond the entry's own lane end is pavement, not a site for
            // anything else.
            if (L.Throat != null && L.Throat.Count == 4)
            {
                vLoose(L.Throat);
                var t = L.Throat;
                // Direction from throat corner 0 to corner 3. The far side, t[2] and t[3], is
                // pushed that way.
                LayPt u = BorderGeomUnit(t[3] - t[0]);
                // Example: with BayL 5000 the strip beyond the throat reaches 3·5000 + 10000 =
                // 25000 mm past its far edge.
                double len = 3 * W + 10000;
                taken.Add(new List<LayPt> { t[0], t[1], t[2] + u * len, t[3] + u * len });
            }
            var ringIsl = new Index();
            foreach (var q in c.RingIslands ?? new List<List<LayPt>>())
                ringIsl.Add(F.ToFrame(q));
            CarParkRegion Rr1 = zones ? new CarParkRegion(L.RingOuter, null) : null;
            var paveIdx = new Index();
            foreach (var a in L.Aisles) paveIdx.Add(a);
            foreach (var cn in L.Conns) paveIdx.Add(cn);
            foreach (var b in L.Bends) paveIdx.Add(b.Region);
            if (L.Throat != null) paveIdx.Add(L.Throat);
            // In zones, a point between the outer and inner rings and outside every ring island
            // counts as paved. Anything else falls back to the lane index. Rr1 is null outside
            // zones, but `zones &&` short-circuits before it is used.
            Func<LayPt, bool> paved = pt => zones && Rr1.Contains(pt) && !Rg.Contains(pt) && !ringIsl.Holds(pt)
                ? true
                : paveIdx.Holds(pt);
            return new Ground
            {
                Region = Rg,
                Taken = taken,
                Solid = solid,
                Paved = paved,
                Zones = zones
            };
        }

        // ----------------------------------------------------- the ends

        /// <summary>
        /// Grow bays out of each end of every straight run while the ground
        /// allows it, turning every n-th bay of the grown tail into an island.
        /// </summary>
        internal static int Ends(CarParkContext c, CarParkLayout L)
        {
            // Returns the net change: bays grown, minus any tail bays turned into islands.
            if (c == null || L == null || c.Site == null || Off || EndsOff) return 0;
            var P = c.P;
            var gd = GroundOf(c, L);
            Func<LayPt, bool> paved = gd.Paved;
            // An end bay may never run over a kept area.
            foreach (var hole in L.Keep)
            {
                // Kept areas go into both indexes. An end bay cannot overlap one, and ThinAfter
                // counts it as filled.
                gd.Taken.Add(hole);
                gd.Solid.Add(hole);
            }
            var mouthIdx = new Index();
            // In a zones layout, the free trapezoids standing off aisle ends in the outer region
            // become mouths. They are solid ground and also count as lane for a bay front.
            if (gd.Zones && c.Outer != null)
            {
                var mA = new List<CarParkFree.Trap>();
                var mB = new List<CarParkFree.Trap>();
                Split(L, c.Outer.To(L.Frame), mA, mB);
                foreach (var mm in CarParkFree.Join(mA, null))
                {
                    mouthIdx.Add(mm.Outer);
                    gd.Solid.Add(mm.Outer);           // a mouth is solid
                }
            }
            Func<LayPt, bool> laneNow = pt => paved(pt) || mouthIdx.Holds(pt);
            // Example: island_min unset and end_island_min 2000 gives max(1500, 2000) = 2000.
            double leastW = Math.Max(P["island_min"] > 0 ? P["island_min"] : 1500, P["end_island_min"]);
            int added = 0;
            foreach (var r in L.Rows)
            {
                // Only straight, non-fill rows of two or more slots are grown. All of their slots
                // must be 4-point bays or islands, because growth copies the end quad.
                if (r.Curve || r.Fill || r.Slots.Count < 2) continue;
                if (r.Slots.Any(s => s.Q == null || s.Q.Count != 4 || (s.T != "bay" && s.T != "island"))) continue;
                bool any = false;
                // Only a bay's lean overruns its quad, so only a bay on that
                // side gets the room for it.
                double leanLow = r.S < 0 ? r.Lean : 0;
                double leanHigh = r.S > 0 ? r.Lean : 0;
                // d = 0 grows towards −X from the first slot; d = 1 grows towards +X from the
                // last.
                for (int d = 0; d < 2; d++)
                {
                    int dir = d == 0 ? -1 : 1;
                    var grown = new List<CarParkSlot>();
                    var Lb = new Index();
                    // At most 400 bays per end. Each candidate is the previous end quad shifted by
                    // r.W along X, and the checks below run in order, stopping at the first that
                    // fails.
                    for (int n = 0; n < 400; n++)
                    {
                        CarParkSlot ends = grown.Count > 0 ? grown[grown.Count - 1]
                            : (dir < 0 ? r.Slots[0] : r.Slots[r.Slots.Count - 1]);
                        var pts = ends.Q.Select(v => new LayPt(v.X + dir * r.W, v.Y)).ToList();
                        // Lb holds the bays grown in this direction only. They are not in gd.Taken
                        // until the whole tail is accepted.
                        if (gd.Taken.Hits(pts, 5) || Lb.Hits(pts, 5)) break;
                        // Outside zones the bay must keep c.Setback from the edge. In zones it
                        // only has to stay inside the inner ring.
                        if (!Within(gd.Region, pts, gd.Zones ? 0 : c.Setback)) break;
                        if (!Opens(pts, laneNow)) break;
                        // a bay stopping just short of the edge leaves a sliver
                        if (pts.Any(v => { double dd = gd.Region.DistToEdge(v); return dd > 5 && dd < Stub; })) break;
                        if (ThinAfter(gd, Lb, pts, leastW)) break;
                        grown.Add(new CarParkSlot { T = "bay", Q = pts });
                        Lb.Add(pts);
                    }
                    CarParkSlot outer = dir < 0 ? r.Slots[0] : r.Slots[r.Slots.Count - 1];
                    // The end slot is read before this test, and a direction that grew nothing is
                    // skipped.
                    if (grown.Count == 0) continue;
                    // A single bay beyond an end island is not kept.
                    if (grown.Count == 1 && outer.T == "island") continue;
                    foreach (var q in grown)
                    {
                        // Accepted bays become taken and solid, so later rows and the other end
                        // see them.
                        gd.Taken.Add(q.Q);
                        gd.Solid.Add(q.Q);
                    }
                    // At the low end the tail is reversed before insertion, so slots stay in
                    // ascending X.
                    if (dir < 0) { grown.Reverse(); r.Slots.InsertRange(0, grown); }
                    else r.Slots.AddRange(grown);
                    added += grown.Count;
                    any = true;
                    // The run's bay tail gets its islands every n-th bay.
                    if (c.Every > 0)
                    {
                        int n = r.Slots.Count;
                        int tail = 0;
                        while (tail < n && r.Slots[dir < 0 ? tail : n - 1 - tail].T == "bay") tail++;
                        // Islands are placed only when the tail is longer than c.Every.
                        // RowBuilder.EveryN gives the mask, and each marked bay is retyped and
                        // taken off the count.
                        if (tail > c.Every)
                        {
                            var dash = RowBuilder.EveryN(tail, c.Every);
                            for (int t = 0; t < tail; t++)
                                if (dash[t])
                                {
                                    r.Slots[dir < 0 ? t : n - tail + t].T = "island";
                                    added--;
                                }
                        }
                    }
                }
                if (any)
                {
                    // Assumes corner 0 is a bay's low-X front corner and corner 1 its high-X one.
                    // The row range can only grow here.
                    r.A = Math.Min(r.A, r.Slots[0].Q[0].X - leanLow - r.EndMin);
                    r.B = Math.Max(r.B, r.Slots[r.Slots.Count - 1].Q[1].X + leanHigh + r.EndMin);
                    RowBuilder.SetEnds(r);
                }
            }
            return added;
        }

        /// <summary>
        /// The test before a bay goes to the end of a run: whether laying it
        /// leaves more than 5 m² of open ground around it too thin to hold the
        /// least island than there was without it.
        /// </summary>
        private static bool ThinAfter(Ground gd, Index mine, List<LayPt> q, double least)
        {
            // The test window is q's box grown by least + 1500 on every side. Example: least 1500
            // grows it by 3000 mm.
            double x0, y0, x1, y1;
            CarParkGeom.Box(q, out x0, out y0, out x1, out y1);
            double r = least + 1500;
            var win = CarParkGeom.Rect(x0 - r, y0 - r, x1 + r, y1 + r);
            Func<IList<LayPt>, bool, IList<LayPt>> orient = (pl, ccw) => {
                // Copies a loop and reverses it unless its orientation matches ccw. Outer loops
                // are made positive and holes negative.
                var p = new List<LayPt>(pl); if (CarParkGeom.SignedArea(p) > 0 != ccw) p.Reverse(); return p; };
            var reg = new List<IList<LayPt>> { orient(gd.Region.Outer, true) };
            foreach (var h in gd.Region.Holes) reg.Add(orient(h, false));
            // Free ground is the window clipped to the region. Without free ground, the bay cannot
            // thin anything.
            var free = Flat(CarParkClip.Intersect(
                new[] { orient(win, true) }, reg));
            if (free.Count == 0) return false;    // nothing open either side
            var near = new List<IList<LayPt>>();
            // Solid polygons and this tail's own bays near the window are taken out of the free
            // ground.
            foreach (var b in gd.Solid.Around(win))
                if (CarParkGeom.BoxesMeet(b, win, 1)) near.Add(orient(b, true));
            foreach (var b in mine.Around(win))
                if (CarParkGeom.BoxesMeet(b, win, 1)) near.Add(orient(b, true));
            if (near.Count > 0) free = Flat(CarParkClip.Difference(free, near));
            var leftover = Flat(CarParkClip.Difference(free, new[] { orient(q, true) }));
            // The outlines CarParkClip.Offset gives for q at 150. Loss counts a thin piece only if
            // it meets these.
            var keep = CarParkClip.Offset(orient(q, true), 150, false, 0.02)
                .Select(a => (IList<LayPt>)a.Outer).ToList();
            double lossWith = Loss(leftover, least / 2 - 1, keep);
            double lossWithout = Loss(free, least / 2 - 1, keep);
            // Compares thin ground after and before the bay is laid. Only thin ground the bay adds
            // counts, and only beyond 50000 square millimetres.
            return lossWith - lossWithout > 50000;
        }

        private static List<IList<LayPt>> Flat(List<CarParkArea> a)
        {
            // Outer loops and hole loops go into one flat list, with their orientation unchanged.
            var o = new List<IList<LayPt>>();
            foreach (var x in a) { o.Add(x.Outer); foreach (var h in x.Holes) o.Add(h); }
            return o;
        }

        /// <summary>How much of <paramref name="free"/> opening it to the least
        /// island would not keep: every piece left under a least half-width,
        /// summed in square millimetres.</summary>
        private static double Loss(List<IList<LayPt>> free, double d,
                                   List<IList<LayPt>> near = null)
        {
            // What CarParkClip.Open keeps at d is subtracted from the free ground. What is left is
            // the ground too narrow for the least island.
            if (free.Count == 0) return 0;
            var left = CarParkClip.Difference(free,
                Flat(CarParkClip.Open(free, d)));
            double loss = 0;
            foreach (var a in left)
            {
                double ar = CarParkClip.Area(a);
                // A tiny piece or a ribbon is not a loss worth blocking a bay for.
                double per = 0;
                for (int i = 0; i < a.Outer.Count; i++)
                    per += CarParkGeom.Dist(a.Outer[i], a.Outer[(i + 1) % a.Outer.Count]);
                // For a long strip, 2·area/perimeter is about its width. Example: 1000 × 80 gives
                // 80000/1080 ≈ 74, so the piece is skipped as a ribbon.
                if (ar <= 50000 || 2 * ar / Math.Max(1, per) <= 100) continue;
                // A piece that meets the near outlines by less than 1000 square millimetres is
                // ignored.
                if (near != null && CarParkClip.Intersect(new[] { a.Outer }, near)
                    .Sum(x => CarParkClip.Area(x)) < 1000) continue;
                loss += ar;
            }
            return loss;
        }

        // ----------------------------------------------------- the rooms

        /// <summary>
        /// Rows laid inside planting islands big enough to hold them: along
        /// every island edge that fronts onto a lane, the longest run of at
        /// least two bays that fits inside the island, keeps to the pitch of a
        /// bay row facing it, and leaves the least ground too thin to plant.
        /// </summary>
        internal static int Rooms(CarParkContext c, CarParkLayout L)
        {
            // Works in world coordinates on L.Pieces. New bays go back into the layout converted
            // with F.ToFrame.
            if (c == null || L == null || L.Pieces == null || Off || RoomsOff) return 0;
            var P = c.P ?? new CarParkProfile();
            // W is the bay width along an island edge and D the depth into the island.
            double W = P.BayW, D = P.BayL;
            double leastW = P["island_min"] > 0 ? P["island_min"] : 1500;
            CarParkFrame F = L.Frame;
            var laneIdx = new Index();
            foreach (var p in L.Pieces)
                if ((p.Role == "aisle" || p.Role == "entry" || p.Role == "bend") &&
                    p.Q != null && p.Q.Count >= 3)
                    laneIdx.Add(p.Q);
            // Rings are ordered by area. The band inside the largest and outside the second counts
            // as lane.
            var rings = L.Pieces
                .Where(x => x.Role == "ring" && x.Q != null && x.Q.Count >= 3)
                .OrderByDescending(x => Math.Abs(CarParkGeom.SignedArea(x.Q)))
                .Select(x => new CarParkRegion(x.Q, null)).ToList();
            var walk = new Index();
            foreach (var p in L.Pieces)
                if (p.Role == "walkway" && p.Q != null && p.Q.Count >= 3)
                    walk.Add(p.Q);
            // Kept areas are stored in frame coordinates and are mapped to world here. A point in
            // them, or in a walkway, never counts as lane.
            foreach (var hole in L.Keep)
                walk.Add(F.ToWorld(hole));
            // a lane is any aisle, entry or bend, or the band between the two
            // largest rings, never a walkway
            Func<LayPt, bool> lane = pt => !walk.Holds(pt) &&
                (laneIdx.Holds(pt) || (rings.Count >= 2 && rings[0].Contains(pt) && !rings[1].Contains(pt)));
            // Copies a loop and reverses it unless its orientation matches ccw, before clipping.
            Func<IList<LayPt>, bool, IList<LayPt>> orient = (pl, ccw) => {
                var p = new List<LayPt>(pl); if (CarParkGeom.SignedArea(p) > 0 != ccw) p.Reverse(); return p; };
            Func<LayPt, bool> inSite = CarParkPreview.InSite(L);
            var laid = new List<List<LayPt>>();
            // Existing 4-point bay pieces. New bays must not overlap them, and they set the pitch
            // a new row is snapped to.
            var posts = L.Pieces
                .Where(x => CarParkTypes.IsBay(x.Role) && x.Q != null && x.Q.Count == 4)
                .Select(x => x.Q).ToList();
            int added = 0;
            foreach (var isl in L.Pieces
                .Where(x => CarParkTypes.IsIsland(x.Role) && x.Q != null && x.Q.Count >= 3).ToList())
            {
                IList<LayPt> q = isl.Q;
                double area = CarParkGeom.SignedArea(q);
                int n = q.Count;
                // Skips islands where half the absolute signed area is below 98% of two bay
                // footprints. Example: W 2500 and D 5000 need 24,500,000.
                if (Math.Abs(area) / 2 < 2 * W * D * 0.98) continue;
                double qx0, qy0, qx1, qy1;
                CarParkGeom.Box(q, out qx0, out qy0, out qx1, out qy1);
                // Only bays with a vertex within 6000 mm of the island's box are tested for
                // overlap.
                var nearQ = posts.Where(bq => bq.Any(v => v.X > qx0 - 6000 && v.X < qx1 + 6000 &&
                                                          v.Y > qy0 - 6000 && v.Y < qy1 + 6000)).ToList();
                // Bays laid in this island so far, across all of its edges.
                var mine = new List<List<LayPt>>();
                for (int r = 0; r < n; r++)
                {
                    LayPt a = q[r];
                    LayPt next = q[(r + 1) % n];
                    double len = CarParkGeom.Dist(a, next);
                    if (len < 2 * W) continue;
                    LayPt u = (next - a) * (1 / len);
                    // For positive signed area, the left normal of each edge points inward;
                    // otherwise the right normal does.
                    LayPt inw = area > 0 ? new LayPt(-u.Y, u.X) : new LayPt(u.Y, -u.X);
                    // Corners 0 and 1 sit on the island edge at offset s, and corners 2 and 3 are
                    // D inward. The front therefore faces the lane outside the edge.
                    Func<double, List<LayPt>> bayAt = s =>
                    {
                        LayPt b0 = a + u * s;
                        return new List<LayPt> { b0, b0 + u * W, b0 + u * W + inw * D, b0 + inw * D };
                    };
                    // The quad is shrunk 20 mm on every side. Its corners and edge midpoints must
                    // lie inside the island, and no island vertex past the lesser X of corners 0
                    // and 2 may poke into it. It must also stay clear of nearby bays, inside the
                    // site, and off bays already laid here or in other islands.
                    Func<List<LayPt>, bool> fits = rq =>
                    {
                        LayPt step = (rq[1] - rq[0]) * (20 / W);
                        var inner = new List<LayPt>
                        {
                            rq[0] + inw * 20 + step,
                            rq[1] + inw * 20 - step,
                            rq[2] - inw * 20 - step,
                            rq[3] - inw * 20 + step
                        };
                        for (int e = 0; e < 4; e++)
                            if (!CarParkGeom.InPoly(inner[e], q) ||
                                !CarParkGeom.InPoly((inner[e] + inner[(e + 1) % 4]) * 0.5, q)) return false;
                        foreach (var v in q)
                            if (v.X > Math.Min(rq[0].X, rq[2].X) - 1 && CarParkGeom.InPoly(v, inner)) return false;
                        if (nearQ.Any(o => CarParkGeom.BoxesMeet(o, rq, 0) && CarParkGeom.QuadsOverlap(o, rq, 0.5)))
                            return false;
                        if (inSite != null && rq.Any(v => !inSite(v))) return false;
                        return !laid.Concat(mine).Any(o => CarParkGeom.BoxesMeet(o, rq, -5) &&
                                                           CarParkGeom.QuadsOverlap(o, rq, 5));
                    };
                    // Five points Stub outside the front edge must all be lane.
                    Func<List<LayPt>, bool> opens = rq => new[] { 0.05, 0.25, 0.5, 0.75, 0.95 }
                        .All(t => lane(rq[0] + (rq[1] - rq[0]) * t - inw * Stub));
                    // the edge has to front onto a lane along its whole length
                    if (!new[] { 0.1, 0.5, 0.9 }.All(t => lane(a + u * (len * t) - inw * Stub))) continue;
                    // the stretches along the edge where a bay fits, probed every 100 mm
                    var spans = new List<double[]>();
                    double start = -1;
                    // Each span is [first fitting offset, end of the last fitting bay]. Example: W
                    // 2500 fitting from 0 to 3000 and failing at 3100 gives [0, 5500].
                    for (double s = 0; s + W <= len + 1; s += 100)
                    {
                        if (fits(bayAt(s)))
                        {
                            if (start < 0) start = s;
                        }
                        else if (start >= 0)
                        {
                            spans.Add(new[] { start, s - 100 + W });
                            start = -1;
                        }
                    }
                    if (start >= 0)
                        spans.Add(new[] { start, Math.Min(len, Math.Floor((len - W) / 100) * 100 + W) });
                    // the pitch of a bay row facing this edge across the lane
                    double phase = double.NaN;
                    // The first bay that is parallel to the edge, whose corners 2–3 do not lie
                    // further along inw than 0–1, whose back midpoint sits within Stub of D along
                    // inw, and whose back lies within one bay width beyond the edge ends sets the
                    // phase. With no such bay, phase stays NaN and the span is used as probed.
                    foreach (var post in posts)
                    {
                        LayPt e = post[1] - post[0];
                        if (e.Length < 1) continue;
                        LayPt eu = e * (1 / e.Length);
                        if (Math.Abs(u.Cross(eu)) > 0.01) continue;
                        if ((post[2] + post[3] - (post[0] + post[1])).Dot(inw) > 0) continue;
                        LayPt back = (post[2] + post[3]) * 0.5;
                        if (Math.Abs((back - a).Dot(inw) - D) > Stub) continue;
                        double along = (back - a).Dot(u);
                        if (along < -W || along > len + W) continue;
                        // The double modulo keeps the phase in [0, W) even for a negative offset.
                        // Example: −700 with W 2500 gives −700 + 2500 = 1800.
                        phase = (((post[0] - a).Dot(u) % W) + W) % W;
                        break;
                    }
                    foreach (var span in spans)
                    {
                        double lo = span[0];
                        double hi = span[1] - W;
                        if (!double.IsNaN(phase))
                        {
                            // Snaps lo up and hi down onto the phase grid. Example: phase 1800,
                            // span [0, 8000], W 2500 gives lo 1800 and hi 4300, so at most two
                            // bays.
                            lo = phase + Math.Ceiling((span[0] - phase) / W - 1e-6) * W;
                            hi = phase + Math.Floor((span[1] - W - phase) / W + 1e-6) * W;
                        }
                        if (hi < lo - 1e-6) continue;
                        // Tries the longest run first and stops at two bays. The first run length
                        // whose better end leaves under 50000 square millimetres unplantable is
                        // taken for the span.
                        for (int k = (int)Math.Floor((hi - lo) / W + 1e-6) + 1; k >= 2; k--)
                        {
                            List<List<LayPt>> best = null;
                            double bestLoss = double.MaxValue;
                            foreach (bool fromLo in new[] { true, false })
                            {
                                var run = new List<List<LayPt>>();
                                for (int i = 0; i < k; i++)
                                    run.Add(bayAt(fromLo ? lo + i * W : hi - i * W));
                                // A run built down from hi is reversed, so both runs go in
                                // ascending order.
                                if (!fromLo) run.Reverse();
                                if (!run.All(fits) || !run.All(opens)) continue;
                                var left = CarParkClip.Difference(new[] { q },
                                    mine.Concat(run).Select(x => orient(x, true)));
                                double loss = 0;
                                foreach (var piece in left)
                                {
                                    var loops = new List<IList<LayPt>> { piece.Outer };
                                    loops.AddRange(piece.Holes);
                                    // Loss is each leftover piece's area minus what survives
                                    // opening by half the least island width. That is the ground
                                    // left too thin to plant.
                                    loss += CarParkClip.Area(piece) -
                                        CarParkClip.Open(loops, leastW / 2 - 1).Sum(z => CarParkClip.Area(z));
                                }
                                if (loss < bestLoss)
                                {
                                    bestLoss = loss;
                                    best = run;
                                }
                            }
                            if (best != null && bestLoss < 50000)
                            {
                                mine.AddRange(best);
                                break;
                            }
                        }
                    }
                }
                // An island taking fewer than two bays gets none. Its bays never reach `laid`.
                if (mine.Count < 2) continue;
                laid.AddRange(mine);
                // Room marks the row for RoomsBack. Fill keeps Ends from growing it and
                // BayQuads(L, false) from counting it. Curve leaves it out of Ends(L) and the
                // straight-row index in DropCovered.
                var row = new CarParkRow { Curve = true, Fill = true, Room = true, W = W };
                foreach (var bq in mine)
                    row.Slots.Add(new CarParkSlot { T = "bay", Q = F.ToFrame(bq) });
                L.Rows.Add(row);
                added += mine.Count;
            }
            // The cached paving is cleared whenever bays were added.
            if (added > 0) L.PavingCache = null;
            return added;
        }

        /// <summary>
        /// Takes back every room row that spoils an island it was laid in:
        /// one that leaves thin strips or two separate cores behind, pushes a
        /// corner far out of the island's core, leaves a bay corner standing
        /// just off an island edge, or meets a short island edge with a bay.
        /// </summary>
        internal static int RoomsBack(CarParkContext c, CarParkLayout L)
        {
            // c and L must be non-null; c.P may be null and then falls back to a default profile.
            var P = c.P ?? new CarParkProfile();
            double leastW = P["island_min"] > 0 ? P["island_min"] : 1500;
            var islands = L.Pieces
                .Where(x => CarParkTypes.IsIsland(x.Role) && x.Q != null && x.Q.Count >= 3).ToList();
            var bays = L.Pieces
                .Where(x => CarParkTypes.IsBay(x.Role) && x.Q != null && x.Q.Count >= 3)
                .Select(x => (IList<LayPt>)x.Q).ToList();
            int dropped = 0;
            foreach (var row in L.Rows.Where(x => x.Room).ToList())
            {
                // Room rows are stored in frame coordinates. They are mapped to world to compare
                // with the island pieces.
                var quads = row.Slots.Where(s => s.Q != null).Select(s => L.Frame.ToWorld(s.Q)).ToList();
                bool bad = false;
                foreach (var isl in islands)
                {
                    // Only islands within Stub of one of the row's bays are tested. The first
                    // failing test condemns the whole row.
                    if (!quads.Any(q => CarParkGeom.BoxesMeet(q, isl.Q, Stub))) continue;
                    var nearB = bays.Where(b => CarParkGeom.BoxesMeet(b, isl.Q, 10)).ToList();
                    // Island vertices that CarParkIslands.BayTip marks against nearby bays. Thin
                    // ground and far corners at these tips are excused.
                    var tipV = Enumerable.Range(0, isl.Q.Count)
                        .Where(i => CarParkIslands.BayTip(isl.Q, i, nearB))
                        .Select(i => isl.Q[i]).ToList();
                    // thin leftovers away from the bay tips
                    double thin = CarParkClip.Difference(new IList<LayPt>[] { isl.Q },
                            CarParkClip.Open(new IList<LayPt>[] { isl.Q }, leastW / 2 - 1).Select(a => (IList<LayPt>)a.Outer))
                        .Where(a => !tipV.Any(t => CarParkGeom.InPoly(t, a.Outer) ||
                                                   a.Outer.Any(w => CarParkGeom.Dist(w, t) < 50)))
                        .Where(a =>
                        {
                            double ar = CarParkClip.Area(a);
                            double rim = 0;
                            for (int i = 0; i < a.Outer.Count; i++)
                                rim += CarParkGeom.Dist(a.Outer[i], a.Outer[(i + 1) % a.Outer.Count]);
                            // Uses the same ribbon rule as Loss: pieces of 50000 square
                            // millimetres or less, or about 100 mm wide or less, are ignored.
                            return ar > 50000 && 2 * ar / Math.Max(1, rim) > 100;
                        })
                        .Sum(a => CarParkClip.Area(a));
                    if (thin > 50000) { bad = true; break; }
                    // the island falls apart into two cores
                    if (CarParkClip.Open(new IList<LayPt>[] { isl.Q }, leastW / 2 - 1)
                            .Count(a => CarParkClip.Area(a) > 1e6) >= 2) { bad = true; break; }
                    // a corner reaching far out of the island's core
                    var cores = CarParkClip.Open(new IList<LayPt>[] { isl.Q }, leastW / 4);
                    var core = cores.Count > 0 ? cores.OrderByDescending(a => CarParkClip.Area(a)).First().Outer : null;
                    if (core != null && core.Count >= 3)
                    {
                        double per = 0;
                        for (int i = 0; i < core.Count; i++)
                            per += CarParkGeom.Dist(core[i], core[(i + 1) % core.Count]);
                        // The core's half-width is estimated as 2·area/perimeter, with 500 mm as
                        // the floor. Example: a 4000 × 2000 core gives 16e6/12000 ≈ 1333, so a
                        // vertex farther than 2667 from the core is too far out.
                        double half = Math.Max(500, 2 * CarParkGeom.Area(core) / Math.Max(1, per));
                        foreach (var v in isl.Q)
                        {
                            if (CarParkGeom.InPoly(v, core) || tipV.Any(t => CarParkGeom.Dist(t, v) < 1)) continue;
                            double dist = double.MaxValue;
                            for (int i = 0; i < core.Count; i++)
                                dist = Math.Min(dist, CarParkGeom.SegDist(v, core[i], core[(i + 1) % core.Count]));
                            if (dist > 2 * half) { bad = true; break; }
                        }
                        if (bad) break;
                    }
                    // a bay corner standing just off an island edge it does not lie on
                    int n = isl.Q.Count;
                    foreach (var corner in quads.SelectMany(q => q))
                    {
                        for (int k = 0; k < n && !bad; k++)
                        {
                            LayPt a0 = isl.Q[k];
                            LayPt a1 = isl.Q[(k + 1) % n];
                            // A bay corner within 150 mm of an island edge but not within Stub of
                            // either end is wrong. The exception is a bay that has a whole edge
                            // lying on that island edge within 1 mm.
                            if (CarParkGeom.Dist(corner, a0) < Stub || CarParkGeom.Dist(corner, a1) < Stub ||
                                CarParkGeom.SegDist(corner, a0, a1) >= 150) continue;
                            if (quads.Any(q => Enumerable.Range(0, q.Count).Any(i =>
                                    CarParkGeom.SegDist(q[i], a0, a1) < 1 &&
                                    CarParkGeom.SegDist(q[(i + 1) % q.Count], a0, a1) < 1))) continue;
                            bad = true;
                        }
                        if (bad) break;
                    }
                    if (bad) break;
                    // a short edge between two long ones with a bay at it
                    for (int k = 0; k < n && !bad; k++)
                    {
                        double before = CarParkGeom.Dist(isl.Q[(k - 1 + n) % n], isl.Q[k]);
                        double edge = CarParkGeom.Dist(isl.Q[k], isl.Q[(k + 1) % n]);
                        double after = CarParkGeom.Dist(isl.Q[(k + 1) % n], isl.Q[(k + 2) % n]);
                        // A short edge of 5 mm to Stub between two edges longer than 1000 mm is
                        // condemned if any bay vertex comes within 350 mm of either end.
                        if (edge > 5 && edge < Stub && before > 1000 && after > 1000 &&
                            quads.Any(q => q.Any(v => CarParkGeom.Dist(v, isl.Q[k]) < 350 ||
                                                      CarParkGeom.Dist(v, isl.Q[(k + 1) % n]) < 350)))
                            bad = true;
                    }
                    if (bad) break;
                }
                if (!bad) continue;
                // Only "bay" slots are counted, but the whole row is removed.
                dropped += row.Slots.Count(s => s.T == "bay");
                L.Rows.Remove(row);
            }
            if (dropped > 0) L.PavingCache = null;
            return dropped;
        }

        // ----------------------------------------------------- again

        /// <summary>
        /// Bays laid facing the ring's outer line and the long sides of the
        /// connectors wherever the ground is still open, each pushed back
        /// against whatever stands behind it, with the apron it leaves kept.
        /// </summary>
        internal static int Again(CarParkContext c, CarParkLayout L)
        {
            // Like Ends and Rooms, this pass is stopped by Off, but it has no flag of its own.
            if (c == null || L == null || c.Site == null || Off) return 0;
            var P = c.P;
            double depth = P.BayL;
            var gd = GroundOf(c, L);
            CarParkRegion region = gd.Region;
            Index taken = gd.Taken;
            Func<LayPt, bool> paved = gd.Paved;
            bool zones = gd.Zones;
            var lines = new List<KeyValuePair<List<LayPt>, int>>();
            if (zones)
            {
                // The ring line is closed by repeating its first point. The side value follows the
                // inner ring's orientation.
                var ring = RingLine(L);
                ring.Add(ring[0]);
                lines.Add(new KeyValuePair<List<LayPt>, int>(ring, CarParkGeom.SignedArea(L.RingInner) > 0 ? 1 : -1));
            }
            foreach (var cn in L.Conns)
            {
                double x0, y0, x1, y1;
                CarParkGeom.Box(cn, out x0, out y0, out x1, out y1);
                // Only 4-point connectors at least as tall as they are wide, and at least two bay
                // widths tall, get their two long sides. The left side gets +1 and the right −1.
                if (cn.Count != 4 || y1 - y0 < 2 * P.BayW || x1 - x0 > y1 - y0) continue;
                lines.Add(new KeyValuePair<List<LayPt>, int>(
                    new List<LayPt> { new LayPt(x0, y0), new LayPt(x0, y1) }, 1));
                lines.Add(new KeyValuePair<List<LayPt>, int>(
                    new List<LayPt> { new LayPt(x1, y0), new LayPt(x1, y1) }, -1));
            }
            var ends = new Index();
            // End areas of straight rows. Bays along connector sides, which are two-point lines,
            // must not land in them.
            foreach (var q in Ends(L)) ends.Add(q);
            var laid = BayQuads(L, false);
            double leastW = P["island_min"] > 0 ? P["island_min"] : 1500;
            var aprons = new Dictionary<List<LayPt>, List<LayPt>>();
            int added = 0;
            foreach (var ln in lines)
            {
                var mine = new Index();
                // CurveBays.Facing proposes slots along the line and calls this filter on each.
                // InRows then keeps only bays in runs or continuing a laid row.
                var kept = InRows(CurveBays.Facing(ln.Key, depth, ln.Value, P, 100, sl =>
                {
                    var t = sl.Q;
                    // `mine` keeps every bay accepted here, so later candidates on the same line
                    // avoid it even if InRows drops it.
                    if (taken.Hits(t, 5) || mine.Hits(t, 5)) return false;
                    if (!Within(region, t, zones ? 0 : c.Setback)) return false;
                    if (!Opens(t, paved)) return false;
                    Func<LayPt, bool> blocked = pt => !region.Contains(pt) || taken.Holds(pt) || mine.Holds(pt);
                    // A gap narrower than the least island behind the bay is closed by moving the
                    // bay back into it.
                    double gap = BackGap(t, blocked, leastW);
                    if (gap > 0)
                    {
                        // pushed back against what stands behind it
                        LayPt dir = BorderGeomUnit(t[3] - t[0]);
                        // The bay stops 50 mm short of what is behind it. Example: gap 710 moves
                        // it 660 mm along corner 0 → 3.
                        double sh = Math.Max(0, gap - 50);
                        var moved = t.Select(v => v + dir * sh).ToList();
                        if (taken.Hits(moved, 5) || mine.Hits(moved, 5) ||
                            !Within(region, moved, zones ? 0 : c.Setback) ||
                            ThinBeside(moved, blocked, leastW)) return false;
                        // The apron is the strip between the old and new front edges. It is keyed
                        // by the moved list itself, so later lookups need that same list object.
                        aprons[moved] = new List<LayPt> { t[0], t[1], moved[1], moved[0] };
                        sl.Q = moved;
                        t = moved;
                    }
                    else if (ThinBeside(t, blocked, leastW)) return false;
                    mine.Add(t);
                    return true;
                }, pt => region.Contains(pt) && !taken.Holds(pt) && !mine.Holds(pt) &&
                         (ln.Key.Count > 2 || !ends.Holds(pt))), laid);
                if (kept.Count == 0) continue;
                // SnapEnds moves bays in place, so the apron keys stay valid, and the Within test
                // keeps a snapped run on the ground.
                SnapEnds(kept, laid, aprons, q => Within(region, q, zones ? 0 : c.Setback));
                foreach (var s in kept) taken.Add(s.Q);
                foreach (var s in kept)
                {
                    List<LayPt> apron;
                    if (aprons.TryGetValue(s.Q, out apron))
                    {
                        // Each moved bay's apron becomes a kept area and taken ground. It is left
                        // open, not planted.
                        L.Keep.Add(apron);
                        taken.Add(apron);
                    }
                }
                var row = new CarParkRow { Curve = true, Fill = true, W = P.BayW };
                row.Slots.AddRange(kept);
                L.Rows.Add(row);
                added += kept.Count;
            }
            return added;
        }

        /// <summary>
        /// Moves a straight run of kept bays up to 100 mm along itself so that
        /// exactly one of its ends closes onto a parallel edge of a laid bay,
        /// unless the move makes it overlap a laid bay or leave the ground.
        /// </summary>
        internal static void SnapEnds(List<CarParkSlot> kept, List<List<LayPt>> laid,
                                      Dictionary<List<LayPt>, List<LayPt>> aprons,
                                      Func<List<LayPt>, bool> stays = null)
        {
            // Bays are grouped into runs wherever corner 1 of one lies within 20 mm of corner 0 of
            // the next.
            var runs = new List<List<CarParkSlot>>();
            var cur = new List<CarParkSlot>();
            foreach (var s in kept)
            {
                if (s.Q == null || s.Q.Count != 4) continue;
                if (cur.Count > 0 && CarParkGeom.Dist(cur[cur.Count - 1].Q[1], s.Q[0]) > 20)
                {
                    runs.Add(cur);
                    cur = new List<CarParkSlot>();
                }
                cur.Add(s);
            }
            if (cur.Count > 0) runs.Add(cur);
            double sin = Math.Sin(0.008726646259971648);   // half a degree
            foreach (var run in runs)
            {
                LayPt u = BorderGeomUnit(run[0].Q[1] - run[0].Q[0]);
                // A run is snapped only if every bay is within half a degree of the first bay's
                // direction.
                if (run.Any(s => Math.Abs(BorderGeomUnit(s.Q[1] - s.Q[0]).Cross(u)) > sin)) continue;
                var shift = new LayPt(0, 0);
                int hits = 0;
                // The start edge runs from corner 3 to corner 0 and moves outward along −u. The
                // end edge runs from corner 1 to corner 2 and moves along +u.
                var sides = new[]
                {
                    new { A = run[0].Q[3], B = run[0].Q[0], O = u * -1 },
                    new { A = run[run.Count - 1].Q[1], B = run[run.Count - 1].Q[2], O = u }
                };
                foreach (var side in sides)
                {
                    LayPt e = side.B - side.A;
                    double len = e.Length;
                    if (len < 1) continue;
                    LayPt eu = e * (1 / len);
                    double best = double.MaxValue;
                    foreach (var r in laid)
                    {
                        if (!CarParkGeom.BoxesMeet(r, new List<LayPt> { side.A, side.B }, 150)) continue;
                        for (int i = 0; i < 4; i++)
                        {
                            LayPt t0 = r[i];
                            LayPt t1 = r[(i + 1) % 4];
                            LayPt v = t1 - t0;
                            double vl = v.Length;
                            // Only laid-bay edges parallel within half a degree are considered.
                            if (vl < 1 || Math.Abs(eu.Cross(v * (1 / vl))) > sin) continue;
                            double gap = (t0 - side.A).Dot(side.O);
                            if (gap <= 0.1 || gap >= 100) continue;
                            double y = (t0 - side.A).Dot(eu);
                            double z = (t1 - side.A).Dot(eu);
                            // The laid edge must lie 0.1 to 100 mm out and overlap the run's end
                            // edge by at least Stub. Example: a 40 mm gap over 5000 mm of overlap
                            // gives a 40 mm shift.
                            if (Math.Min(len, Math.Max(y, z)) - Math.Max(0, Math.Min(y, z)) < Stub) continue;
                            best = Math.Min(best, gap);
                        }
                    }
                    if (best < 100)
                    {
                        shift = side.O * best;
                        hits++;
                    }
                }
                // Exactly one end may close. When both ends or neither find a laid edge, the run
                // stays put.
                if (hits != 1) continue;
                if (run.Any(s => laid.Any(q => CarParkGeom.BoxesMeet(q, s.Q, 0) &&
                        CarParkGeom.QuadsOverlap(q, s.Q.Select(p => p + shift).ToList(), 5)))) continue;
                if (stays != null && run.Any(s => !stays(s.Q.Select(p => p + shift).ToList()))) continue;
                foreach (var s in run)
                {
                    List<LayPt> apron;
                    bool has = aprons.TryGetValue(s.Q, out apron);
                    // Points are rewritten in place, and the apron moves with its bay.
                    for (int i = 0; i < s.Q.Count; i++) s.Q[i] = s.Q[i] + shift;
                    if (has)
                        for (int i = 0; i < apron.Count; i++) apron[i] = apron[i] + shift;
                }
            }
        }

        // ----------------------------------------------------- clean-up

        /// <summary>
        /// Short runs of bays with open, unclaimed ground behind both ends and
        /// the middle give way.
        /// </summary>
        internal static int Pockets(CarParkContext c, CarParkLayout L)
        {
            // Runs whatever Off says. Every row except those along the ring is checked.
            if (c == null || L == null || c.Site == null) return 0;
            CarParkFrame F = L.Frame;
            bool zones = L.Family == "zones" && L.RingInner != null;
            CarParkRegion region = zones ? new CarParkRegion(L.RingInner, null) : c.Site.To(F);
            var taken = new Index();
            foreach (var bucket in new[] { L.Rows, L.EdgeRows })
                foreach (var r in bucket)
                    foreach (var s in r.Slots)
                        if (s.Q != null && s.T != "island" && s.T != "skipgone" && s.T != "skip" && s.T != "offer")
                            taken.Add(s.Q);
            foreach (var a in L.Aisles) taken.Add(a);
            foreach (var cn in L.Conns) taken.Add(cn);
            foreach (var b in L.Bends) { taken.Add(b.Region); taken.Add(b.Middle); }
            if (L.Throat != null) taken.Add(L.Throat);
            foreach (var k in L.Keep) taken.Add(k);
            Func<LayPt, bool> open = pt => region.Contains(pt) && !taken.Holds(pt);
            var P = c.P ?? new CarParkProfile();
            // Example: notch_run_bays 3.6 rounds to 4; unset or zero gives 5.
            int shortRun = P["notch_run_bays"] > 0 ? (int)Math.Round(P["notch_run_bays"]) : 5;
            int dropped = 0;
            foreach (var row in L.Rows)
            {
                if (row.AlongRing) continue;
                var drop = new HashSet<CarParkSlot>();
                int x = 0;
                while (x < row.Slots.Count)
                {
                    if (row.Slots[x].T != "bay" || row.Slots[x].Q == null) { x++; continue; }
                    int y = x + 1;
                    while (y < row.Slots.Count && row.Slots[y].T == "bay" && row.Slots[y].Q != null &&
                           CarParkGeom.Dist(row.Slots[y - 1].Q[1], row.Slots[y].Q[0]) < 20)
                        y++;
                    // A run is the bays from x onward whose corner 1 and next corner 0 are within
                    // 20 mm.
                    var run = row.Slots.GetRange(x, y - x);
                    if (run.Count < shortRun)
                    {
                        // 700 mm out from the middle of an edge, away from the bay
                        Func<LayPt, LayPt, LayPt, LayPt> past = (a, b, inside) =>
                        {
                            LayPt mid = (a + b) * 0.5;
                            LayPt away = mid - inside;
                            double len = away.Length;
                            if (len < 1) return mid;
                            return mid + away * (700 / len);
                        };
                        var first = run[0].Q;
                        var last = run[run.Count - 1].Q;
                        var middle = run[run.Count / 2].Q;
                        // Probes beyond the first bay's start edge, the last bay's end edge and
                        // the middle bay's back edge. All three must be open for the run to go.
                        if (open(past(first[3], first[0], CarParkGeom.Centroid(first))) &&
                            open(past(last[1], last[2], CarParkGeom.Centroid(last))) &&
                            open(past(middle[2], middle[3], CarParkGeom.Centroid(middle))))
                            foreach (var s in run) drop.Add(s);
                    }
                    x = y;
                }
                if (drop.Count == 0) continue;
                dropped += drop.Count;
                foreach (var s in drop)
                    if (s.Q != null) L.GaveWay.Add(s.Q);
                row.Slots.RemoveAll(s => drop.Contains(s));
            }
            // Rows emptied by the drops are removed.
            L.Rows.RemoveAll(r => r.Slots.Count == 0);
            return dropped;
        }

        /// <summary>
        /// End bays that leave ground too thin for an island behind or beside
        /// them give way, as do bays next to a too-narrow island and bays
        /// separated from the last by a gap too narrow for one.
        /// </summary>
        internal static int ThinBehind(CarParkContext c, CarParkLayout L)
        {
            if (c == null || L == null || c.Site == null) return 0;
            var P = c.P ?? new CarParkProfile();
            CarParkFrame F = L.Frame;
            double leastW = P["island_min"] > 0 ? P["island_min"] : 1500;
            bool zones = L.Family == "zones" && L.RingInner != null;
            CarParkRegion region = zones ? new CarParkRegion(L.RingInner, null) : c.Site.To(F);
            var pave = new Index();
            foreach (var a in L.Aisles) pave.Add(a);
            foreach (var cn in L.Conns) pave.Add(cn);
            foreach (var b in L.Bends) pave.Add(b.Region);
            if (L.Throat != null) pave.Add(L.Throat);
            foreach (var k in L.Keep) pave.Add(k);
            // Unless ThroatOff, aisle mouths that do not open onto a crossing count as paved, so a
            // bay backing onto one is thin behind.
            if (!ThroatOff)
                foreach (var a in L.Aisles)
                    foreach (var m in Mouths(a, 3 * P.BayL))
                        if (!AtCross(m, a, L.Conns)) pave.Add(m);
            var tips = new Index();
            foreach (var b in L.Bends)
                if (b.Tip != null) tips.Add(b.Tip);
            // Ground outside the region still counts as open inside a bend tip.
            Func<LayPt, bool> blocked = pt => (!region.Contains(pt) && !tips.Holds(pt)) || pave.Holds(pt);
            var others = new List<KeyValuePair<List<LayPt>, LayPt>>();
            foreach (var bucket in new[] { L.Rows, L.EdgeRows })
                foreach (var r in bucket)
                    foreach (var s in r.Slots)
                        if (s.Q != null && s.Q.Count == 4 && s.T != "island" && s.T != "skipgone" &&
                            s.T != "skip" && s.T != "offer")
                            others.Add(new KeyValuePair<List<LayPt>, LayPt>(s.Q, BackNormal(s.Q)));
            // A bay is registered under the 10 m cells of its corners only. bayAt looks in the
            // probed point's cell alone.
            var grid = new Dictionary<long, List<int>>();
            for (int i = 0; i < others.Count; i++)
                foreach (var v in others[i].Key)
                {
                    long key = (long)Math.Floor(v.X / 10000) * 1000003L + (long)Math.Floor(v.Y / 10000);
                    List<int> cell;
                    if (!grid.TryGetValue(key, out cell)) grid[key] = cell = new List<int>();
                    if (!cell.Contains(i)) cell.Add(i);
                }
            // another bay, not facing the opposite way, standing at the point
            Func<List<LayPt>, LayPt, bool> bayAt = (me, pt) =>
            {
                List<int> found;
                if (!grid.TryGetValue((long)Math.Floor(pt.X / 10000) * 1000003L + (long)Math.Floor(pt.Y / 10000), out found))
                    return false;
                LayPt back = BackNormal(me);
                foreach (int j in found)
                {
                    var o = others[j];
                    if (ReferenceEquals(o.Key, me)) continue;
                    // Another bay blocks the point unless it faces almost exactly away from this
                    // one (dot below −0.9).
                    if (o.Value.Dot(back) >= -0.9 && CarParkGeom.InPoly(pt, o.Key)) return true;
                }
                return false;
            };
            int dropped = 0;
            foreach (var row in L.Rows)
            {
                var drop = new HashSet<CarParkSlot>();
                // Each side peels bays inward from one end of the row. Placeholder slots are
                // skipped, a slot of another type stops the walk, and so does meeting a bay the
                // other side already dropped.
                for (int side = 0; side < 2; side++)
                {
                    int n = row.Slots.Count;
                    for (int k = 0; k < n; k++)
                    {
                        var slot = row.Slots[side == 0 ? k : n - 1 - k];
                        if (drop.Contains(slot)) break;
                        if (slot.Q == null || slot.Q.Count != 4 || slot.T == "island" || slot.T == "skipgone" ||
                            slot.T == "skip" || slot.T == "offer") continue;
                        if (slot.T != "bay") break;
                        var me = slot.Q;
                        bool thin = BackGap(me, blocked, leastW) > 0 ||
                            (!ThroatOff && ThroatBeside(me, side == 0, pt => blocked(pt) || bayAt(me, pt), leastW));
                        if (!thin) break;
                        drop.Add(slot);
                        dropped++;
                    }
                }
                foreach (var s in drop)
                    if (s.Q != null) L.GaveWay.Add(s.Q);
                if (drop.Count > 0) row.Slots.RemoveAll(s => drop.Contains(s));
            }
            if (!ThroatOff)
            {
                foreach (var bucket in new[] { L.Rows, L.EdgeRows })
                    foreach (var row in bucket)
                    {
                        var drop = new HashSet<CarParkSlot>();
                        // a bay beside an island too narrow to plant
                        for (int i = 0; i < row.Slots.Count; i++)
                        {
                            var slot = row.Slots[i];
                            if (slot.T != "island" || slot.Q == null || slot.Q.Count != 4) continue;
                            // An island is too narrow when the shorter of its front (0–1) and back
                            // (3–2) widths is below leastW − 1.
                            if (Math.Min(CarParkGeom.Dist(slot.Q[0], slot.Q[1]),
                                         CarParkGeom.Dist(slot.Q[3], slot.Q[2])) >= leastW - 1) continue;
                            // The bay after the island goes first; otherwise the bay before it,
                            // unless already dropped.
                            CarParkSlot beside =
                                i + 1 < row.Slots.Count && row.Slots[i + 1].T == "bay" && !drop.Contains(row.Slots[i + 1])
                                    ? row.Slots[i + 1]
                                    : i > 0 && row.Slots[i - 1].T == "bay" && !drop.Contains(row.Slots[i - 1])
                                        ? row.Slots[i - 1]
                                        : null;
                            if (beside != null)
                            {
                                drop.Add(beside);
                                dropped++;
                            }
                        }
                        // a bay after a gap too narrow to plant
                        CarParkSlot prev = null;
                        for (int i = 0; i < row.Slots.Count; i++)
                        {
                            var slot = row.Slots[i];
                            if (slot.Q == null || slot.Q.Count != 4 || drop.Contains(slot)) continue;
                            if (slot.T == "bay" && prev != null && prev.T == "bay")
                            {
                                double g1 = CarParkGeom.Dist(prev.Q[1], slot.Q[0]);
                                double g2 = CarParkGeom.Dist(prev.Q[2], slot.Q[3]);
                                // A gap of 60 mm or less counts as touching. Example: leastW 1500
                                // drops a bay after an 800 mm gap. prev stays on the earlier bay,
                                // so the next bay is measured from it.
                                if ((g1 > 60 && g1 < leastW - 1) || (g2 > 60 && g2 < leastW - 1))
                                {
                                    drop.Add(slot);
                                    dropped++;
                                    continue;
                                }
                            }
                            prev = slot;
                        }
                        foreach (var s in drop)
                            if (s.Q != null) L.GaveWay.Add(s.Q);
                        if (drop.Count > 0) row.Slots.RemoveAll(s => drop.Contains(s));
                    }
            }
            L.Rows.RemoveAll(r => r.Slots.Count == 0);
            return dropped;
        }

        private static LayPt BackNormal(List<LayPt> q)
        {
            // The unit vector from corner 0 to corner 3, i.e. from the bay front towards its back.
            return BorderGeomUnit(q[3] - q[0]);
        }

        /// <summary>Whether the ground beside a bay's end edge narrows to less
        /// than <paramref name="least"/>, or closes in across its back corner.</summary>
        internal static bool ThroatBeside(List<LayPt> q, bool first, Func<LayPt, bool> blocked, double least)
        {
            LayPt front = first ? q[0] : q[1];
            LayPt rear = first ? q[3] : q[2];
            LayPt mid = (q[0] + q[1] + q[2] + q[3]) * 0.25;
            LayPt e = rear - front;
            double len = e.Length;
            if (len < 1) return false;
            // The normal of the end edge, flipped if needed so it points away from the bay's
            // centre.
            var side = new LayPt(-e.Y / len, e.X / len);
            if (((front + rear) * 0.5 - mid).Dot(side) < 0) side *= -1;
            LayPt back = BackNormal(q);
            Func<LayPt, LayPt, bool> closes = (o, dir) =>
            {
                // True when the ray is blocked first beyond 60 mm and short of least. Blocked at
                // 60 mm means the ground touches, which does not count as closing.
                for (double s = 60; s < least; s += 50)
                    if (blocked(o + dir * s)) return s > 60;
                return false;
            };
            // The first blocked distance along the ray. Touching at 60 mm, or no block, is
            // reported as least.
            Func<LayPt, LayPt, double> reach = (o, dir) =>
            {
                for (double s = 60; s < least; s += 50)
                    if (blocked(o + dir * s)) return s > 60 ? s : least;
                return least;
            };
            double last = -1;
            foreach (double f in new[] { 0.05, 0.15, 0.25, 0.35, 0.45, 0.55, 0.65, 0.75, 0.85, 0.95 })
            {
                double r = reach(front + e * f, side);
                // A sample narrower than least that is no more than 20 mm wider than the one
                // before it signals a throat. Example: reaches 1500, 1500, 910 stop at the third
                // sample. The first sample is never tested on its own.
                if (r < least && last >= 0 && r <= last + 20) return true;
                last = r;
            }
            // When the ground just behind and inside the rear corner is already blocked, the
            // corner is closed off and no throat is reported.
            if (blocked(rear - side * 100 + back * 60)) return false;
            // Rays from the rear corner at 15° to 75° between the side and back directions test
            // whether the ground closes in diagonally.
            foreach (double deg in new double[] { 15, 30, 45, 60, 75 })
            {
                double rad = deg * Math.PI / 180;
                LayPt ray = BorderGeomUnit(side * Math.Cos(rad) + back * Math.Sin(rad));
                if (closes(rear, ray)) return true;
            }
            return false;
        }

        /// <summary>The least gap behind a bay's back edge that is narrower than
        /// <paramref name="least"/>, or 0 when there is none.</summary>
        internal static double BackGap(List<LayPt> q, Func<LayPt, bool> blocked, double least)
        {
            LayPt a = q[2];
            // The back edge runs from corner 2 to corner 3. Marching starts at 60 mm and steps 50
            // mm while below least.
            LayPt e = q[3] - a;
            if (e.Length < 1) return 0;
            LayPt back = BorderGeomUnit(q[3] - q[0]);
            double gap = 0;
            foreach (double f in new[] { 0.05, 0.15, 0.25, 0.35, 0.45, 0.55, 0.65, 0.75, 0.85, 0.95 })
            {
                LayPt p = a + e * f;
                for (double s = 60; s < least; s += 50)
                {
                    if (!blocked(p + back * s)) continue;
                    // Keeps the smallest narrow gap over the ten samples. Example with least 1500:
                    // first blocks at 710 and 1210 give 710. A block at 60 mm is touching and
                    // records nothing.
                    if (s > 60 && (gap == 0 || s < gap)) gap = s;
                    break;
                }
            }
            return gap;
        }

        /// <summary>Whether the ground off a bay's sides or back is narrower
        /// than <paramref name="least"/> anywhere.</summary>
        internal static bool ThinBeside(List<LayPt> q, Func<LayPt, bool> blocked, double least)
        {
            LayPt mid = (q[0] + q[1] + q[2] + q[3]) * 0.25;
            // Tests the start side (3–0), end side (1–2) and back (2–3), but not the front. Each
            // normal points away from the bay's centre.
            foreach (var edge in new[] { new[] { 3, 0 }, new[] { 1, 2 }, new[] { 2, 3 } })
            {
                LayPt a = q[edge[0]];
                LayPt b = q[edge[1]];
                LayPt e = b - a;
                double len = e.Length;
                if (len < 1) continue;
                var nrm = new LayPt(-e.Y / len, e.X / len);
                if (((a + b) * 0.5 - mid).Dot(nrm) < 0) nrm *= -1;
                foreach (double f in new[] { 0.05, 0.15, 0.25, 0.35, 0.45, 0.55, 0.65, 0.75, 0.85, 0.95 })
                {
                    LayPt p = a + e * f;
                    for (double s = 60; s < least; s += 50)
                    {
                        if (!blocked(p + nrm * s)) continue;
                        // Any sample whose first block lies beyond 60 mm and short of least makes
                        // the bay too thin beside.
                        if (s > 60) return true;
                        break;
                    }
                }
            }
            return false;
        }

        /// <summary>Whether the whole front of a bay opens onto pavement.</summary>
        private static bool Opens(List<LayPt> q, Func<LayPt, bool> paved)
        {
            LayPt a = q[0];
            LayPt b = q[1];
            // The side directions at the two front corners, pointing forward. They are blended per
            // sample so an angled quad is probed along its own fan.
            LayPt na = BorderGeomUnit(q[0] - q[3]);
            LayPt nb = BorderGeomUnit(q[1] - q[2]);
            foreach (double f in new[] { 0.05, 0.25, 0.5, 0.75, 0.95 })
            {
                LayPt n = BorderGeomUnit(na + (nb - na) * f);
                if (!paved(a + (b - a) * f + n * Stub)) return false;
            }
            return true;
        }

        /// <summary>
        /// Quads of laid bays from both row lists. Fill rows are left out unless withFill is set.
        /// </summary>
        private static List<List<LayPt>> BayQuads(CarParkLayout L, bool withFill)
        {
            var o = new List<List<LayPt>>();
            foreach (var bucket in new[] { L.Rows, L.EdgeRows })
                foreach (var r in bucket)
                {
                    if (r.Fill && !withFill) continue;
                    foreach (var s in r.Slots)
                        if (s.Q != null && s.Q.Count == 4 && s.T != "island" && s.T != "skip" && s.T != "skipgone")
                            o.Add(s.Q);
                }
            return o;
        }

        /// <summary>The bays that stand in runs of two or more, or alone but
        /// carrying on a laid row.</summary>
        internal static List<CarParkSlot> InRows(List<CarParkSlot> bays, List<List<LayPt>> laid)
        {
            var o = new List<CarParkSlot>();
            var run = new List<CarParkSlot>();
            Action flush = () =>
            {
                // A run of two or more stays. A single bay stays only if it directly continues a
                // laid bay. Every slot passed in must have a quad.
                if (run.Count >= 2 || (run.Count == 1 && CarriesOn(run[0].Q, laid)))
                    o.AddRange(run);
                run.Clear();
            };
            foreach (var s in bays)
            {
                if (run.Count > 0 && CarParkGeom.Dist(run[run.Count - 1].Q[1], s.Q[0]) > 20) flush();
                run.Add(s);
            }
            flush();
            return o;
        }

        private static bool CarriesOn(List<LayPt> q, List<List<LayPt>> laid)
        {
            foreach (var b in laid)
            {
                if (!CarParkGeom.BoxesMeet(q, b, 50)) continue;
                // q continues b when b's end edge (1,2) meets q's start edge (0,3) within 20 mm,
                // or the reverse.
                if ((CarParkGeom.Dist(b[1], q[0]) < 20 && CarParkGeom.Dist(b[2], q[3]) < 20) ||
                    (CarParkGeom.Dist(b[0], q[1]) < 20 && CarParkGeom.Dist(b[3], q[2]) < 20))
                    return true;
            }
            return false;
        }

        /// <summary>Fill bays that a straight row now covers are removed, and
        /// what is left of their row kept only where it still stands in runs.</summary>
        internal static void DropCovered(CarParkLayout L)
        {
            // Every slot of a straight row is indexed, islands included.
            var idx = new Index();
            foreach (var r in L.Rows)
            {
                if (r.Curve) continue;
                foreach (var s in r.Slots)
                    if (s.Q != null) idx.Add(s.Q);
            }
            var laid = BayQuads(L, false);
            foreach (var r in L.Rows)
            {
                if (!r.Fill) continue;
                // A fill row keeps its slots untouched unless one overlaps a straight row. Only
                // then is it re-filtered into runs.
                if (r.Slots.RemoveAll(sl => sl.Q != null && idx.Hits(sl.Q, 5)) > 0)
                {
                    var kept = InRows(r.Slots, laid);
                    r.Slots.Clear();
                    r.Slots.AddRange(kept);
                }
            }
            L.Rows.RemoveAll(r => r.Slots.Count == 0);
        }

        private static LayPt BorderGeomUnit(LayPt v)
        {
            double len = v.Length;
            // A vector shorter than 1e-12 gives the zero vector, not a division by its length.
            if (len < 1e-12) return new LayPt(0, 0);
            return new LayPt(v.X / len, v.Y / len);
        }

        /// <summary>Whether a quad stands inside the region, out of its holes,
        /// at least <paramref name="s"/> from its edge, with no region vertex
        /// poking into it.</summary>
        private static bool Within(CarParkRegion R, List<LayPt> q, double s)
        {
            int n = q.Count;
            for (int i = 0; i < n; i++)
                for (int k = 0; k < 2; k++)
                {
                    // Each corner and each edge midpoint is tested. The front edge (0–1) midpoint
                    // may lie up to 50 mm outside the region; everything else only 1 mm.
                    LayPt p = k == 0 ? q[i] : (q[i] + q[(i + 1) % n]) * 0.5;
                    if (!R.Contains(p) && R.DistToEdge(p) > (k == 1 && i == 0 ? 50 : 1)) return false;
                    foreach (var h in R.Holes)
                        if (CarParkGeom.InPoly(p, h)) return false;
                    // A setback of 1 mm or less is not enforced.
                    if (s > 1 && R.Contains(p) && R.DistToEdge(p) < s - 1) return false;
                }
            double x0, y0, x1, y1;
            CarParkGeom.Box(q, out x0, out y0, out x1, out y1);
            foreach (var loop in R.Loops())
                foreach (var v in loop)
                {
                    // A region vertex strictly inside q's box and inside q, more than 50 mm from
                    // all of q's edges, means the boundary pokes into the bay.
                    if (v.X <= x0 || v.X >= x1 || v.Y <= y0 || v.Y >= y1 || !CarParkGeom.InPoly(v, q)) continue;
                    double d = double.MaxValue;
                    for (int i = 0; i < n; i++)
                        d = Math.Min(d, CarParkGeom.SegDist(v, q[i], q[(i + 1) % n]));
                    if (d > 50) return false;
                }
            return true;
        }

        // ----------------------------------------------------- pavement and islands

        private static List<IList<IList<LayPt>>> PaveShapes(CarParkLayout L, bool withMouths)
        {
            var o = new List<IList<IList<LayPt>>>();
            // Null or degenerate loops are dropped, so a missing throat adds nothing.
            Action<IList<LayPt>> add = q =>
            {
                if (q != null && q.Count >= 3) o.Add(new List<IList<LayPt>> { q });
            };
            foreach (var a in L.Aisles) add(a);
            foreach (var cn in L.Conns) add(cn);
            if (withMouths)
                foreach (var m in L.Mouths) add(m);
            add(L.Throat);
            foreach (var b in L.Bends) add(b.Region);
            foreach (var k in L.Keep) add(k);
            // The ring goes in as one multi-loop shape, outer and inner together.
            if (L.RingOuter != null && L.RingInner != null)
                o.Add(RingShape(L, null));
            return o;
        }

        /// <summary>The ring as outer and inner loops plus the corners and tips
        /// of its ring-corner bends, each mapped through <paramref name="f"/>.</summary>
        internal static IList<IList<LayPt>> RingShape(CarParkLayout L, Func<IList<LayPt>, List<LayPt>> f)
        {
            // With f null, loops are returned as stored; Paving passes F.ToWorld.
            Func<IList<LayPt>, IList<LayPt>> map = q => f != null ? f(q) : q;
            var o = new List<IList<LayPt>> { map(L.RingOuter), map(L.RingInner) };
            foreach (var b in L.Bends)
                if (b.Kind == "ring corner" && b.Corner != null && b.Corner.Count >= 3)
                    o.Add(map(b.Corner));
            foreach (var b in L.Bends)
                if (b.Kind == "ring corner" && b.Tip != null && b.Tip.Count >= 3)
                    o.Add(map(b.Tip));
            return o;
        }

        /// <summary>Every run of touching bays as one outline.</summary>
        private static List<List<LayPt>> BayRuns(CarParkLayout L)
        {
            var o = new List<List<LayPt>>();
            foreach (var bucket in new[] { L.Rows, L.EdgeRows })
                foreach (var row in bucket)
                {
                    List<CarParkSlot> run = null;
                    Action flush = () =>
                    {
                        // A lone bay is emitted as its own quad and is not cleaned.
                        if (run == null || run.Count == 0) return;
                        if (run.Count == 1)
                        {
                            o.Add(run[0].Q);
                            run = null;
                            return;
                        }
                        // The outline follows front corner 0 of each bay, then the last bay's
                        // corners 1 and 2, then the corner 3s in reverse. Two bays A, B give A0,
                        // B0, B1, B2, B3, A3.
                        var outline = new List<LayPt>();
                        foreach (var b in run) outline.Add(b.Q[0]);
                        outline.Add(run[run.Count - 1].Q[1]);
                        outline.Add(run[run.Count - 1].Q[2]);
                        for (int i = run.Count - 1; i >= 0; i--) outline.Add(run[i].Q[3]);
                        o.Add(CarParkGeom.Clean(outline, 0.01));
                        run = null;
                    };
                    foreach (var s in row.Slots)
                    {
                        bool bay = s.Q != null && s.Q.Count == 4 && s.T != "island" && s.T != "skipgone" && s.T != "skip";
                        if (!bay)
                        {
                            flush();
                            continue;
                        }
                        // Bays must meet at both corner pairs within 0.01 mm to share an outline;
                        // placeholders end a run.
                        if (run != null &&
                            (CarParkGeom.Dist(run[run.Count - 1].Q[1], s.Q[0]) > 0.01 ||
                             CarParkGeom.Dist(run[run.Count - 1].Q[2], s.Q[3]) > 0.01))
                            flush();
                        if (run == null) run = new List<CarParkSlot>();
                        run.Add(s);
                    }
                    flush();
                }
            return o;
        }

        /// <summary>The free ground of the site as trapezoids, the ones in a
        /// zones layout standing off an aisle's end going to <paramref name="mouth"/>.</summary>
        private static void Split(CarParkLayout L, CarParkRegion siteF,
                                  List<CarParkFree.Trap> mouth, List<CarParkFree.Trap> rest)
        {
            // Obstacles are the paving without mouths, every bay run, and bend middles. The free
            // ground left in the site loops is cut into trapezoids.
            var shapes = PaveShapes(L, false);
            foreach (var run in BayRuns(L))
                shapes.Add(new List<IList<LayPt>> { run });
            foreach (var b in L.Bends)
                if (b.Middle != null && b.Middle.Count >= 3)
                    shapes.Add(new List<IList<LayPt>> { b.Middle });
            var traps = CarParkFree.Traps(
                new List<IList<IList<LayPt>>> { siteF.Loops().Select(x => (IList<LayPt>)x).ToList() }, shapes);
            bool zones = L.Family == "zones";
            var boxes = L.Aisles.Select(a =>
            {
                double x0, y0, x1, y1;
                CarParkGeom.Box(a, out x0, out y0, out x1, out y1);
                return new[] { x0, y0, x1, y1 };
            }).ToList();
            foreach (var t in traps)
            {
                bool isMouth = false;
                if (zones)
                    foreach (var m in boxes)
                    {
                        // A trapezoid is a mouth when its Y0..Y1 lies within an aisle's Y range (1
                        // mm slack), and either both L0 and L1 match the aisle's max X or both R0
                        // and R1 match its min X. Outside zones, nothing is a mouth.
                        if (t.Y0 < m[1] - 1 || t.Y1 > m[3] + 1) continue;
                        if ((Math.Abs(t.L0 - m[2]) < 1 && Math.Abs(t.L1 - m[2]) < 1) ||
                            (Math.Abs(t.R0 - m[0]) < 1 && Math.Abs(t.R1 - m[0]) < 1))
                        {
                            isMouth = true;
                            break;
                        }
                    }
                (isMouth ? mouth : rest).Add(t);
            }
        }

        /// <summary>
        /// The leftover ground as islands: a piece too small to plant is merged
        /// into a neighbouring island where the two join cleanly, or else paved.
        /// </summary>
        internal static void Islands(CarParkContext c, CarParkLayout L, List<CarParkPiece> P)
        {
            CarParkFrame F = L.Frame;
            var prof = c.P ?? new CarParkProfile();
            var mouthTraps = new List<CarParkFree.Trap>();
            var rest = new List<CarParkFree.Trap>();
            Split(L, L.SiteF, mouthTraps, rest);
            // L.Mouths is replaced here. PaveShapes reads it only when asked for mouths.
            L.Mouths = CarParkFree.Join(mouthTraps, null).Select(a => a.Outer).ToList();
            // Free pieces of 100 square millimetres or less are dropped entirely.
            var isl = CarParkFree.Pieces(rest).Select(a => a.Outer)
                .Where(q => CarParkGeom.Area(q) > 100).ToList();
            double leastW = prof["island_min"] > 0 ? prof["island_min"] : 1500;
            double leastL = prof["island_min_l"] > 0 ? prof["island_min_l"] : 2500;
            var small = new List<int>();
            for (int i = 0; i < isl.Count; i++)
            {
                var t = isl[i];
                if (CarParkIslands.Fits(t, leastW, leastL, 30)) continue;
                LayPt m = CarParkGeom.Centroid(t);
                // A piece failing CarParkIslands.Fits is treated as small, unless its centroid
                // lies in a strip.
                if (!L.Strips.Any(s => CarParkGeom.InPoly(m, s))) small.Add(i);
            }
            var gone = new HashSet<int>();
            foreach (int w in small)
            {
                var x = isl[w];
                bool merged = false;
                for (int j = 0; j < isl.Count && !merged; j++)
                {
                    // The neighbour must have its box within 5 mm, and some vertex or edge
                    // midpoint of the small piece within 5 mm of the neighbour's edges.
                    if (j == w || gone.Contains(j) || !CarParkGeom.BoxesMeet(x, isl[j], 5) ||
                        !Probe(x).Any(v => EdgeDist(v, isl[j]) < 5)) continue;
                    var u = CarParkClip.Union(new List<IList<LayPt>> { isl[j], x }, 2);
                    // The merge is refused if the plain union is not a single piece without holes.
                    if (u.Count != 1 || u[0].Holes.Count > 0) continue;
                    var joined = CarParkIslands.Union(new List<IList<LayPt>> { isl[j], x }, 2);
                    if (joined.Count == 1)
                    {
                        // The neighbour is replaced by the merged shape. If it is itself small and
                        // comes up later, it is merged or paved as that shape.
                        isl[j] = joined[0];
                        gone.Add(w);
                        merged = true;
                    }
                }
                if (merged) continue;
                // A small piece no neighbour can take becomes an aisle piece, which counts as
                // paving.
                P.Add(new CarParkPiece { Role = "aisle", Q = F.ToWorld(x) });
                gone.Add(w);
            }
            // Every piece not merged or paved becomes an island piece in world coordinates.
            for (int i = 0; i < isl.Count; i++)
                if (!gone.Contains(i))
                    P.Add(new CarParkPiece { Role = "island", Q = F.ToWorld(isl[i]) });
        }

        /// <summary>Every vertex of a polygon and the middle of every edge.</summary>
        private static IEnumerable<LayPt> Probe(IList<LayPt> q)
        {
            // Yields 2·q.Count points, a vertex then the midpoint of the edge after it.
            for (int i = 0; i < q.Count; i++)
            {
                yield return q[i];
                yield return (q[i] + q[(i + 1) % q.Count]) * 0.5;
            }
        }

        private static double EdgeDist(LayPt v, IList<LayPt> p)
        {
            double d = double.MaxValue;
            for (int i = 0; i < p.Count; i++)
                d = Math.Min(d, CarParkGeom.SegDist(v, p[i], p[(i + 1) % p.Count]));
            return d;
        }

        /// <summary>All paved pieces, the ring and the kept areas as one union.</summary>
        internal static List<CarParkArea> Paving(CarParkLayout L, List<CarParkPiece> P)
        {
            // Gore pieces count as paving here alongside aisles, entries and bends.
            var shapes = new List<IList<IList<LayPt>>>();
            foreach (var p in P)
                if ((p.Role == "aisle" || p.Role == "entry" || p.Role == "bend" || p.Role == "gore") &&
                    p.Q != null && p.Q.Count >= 3)
                    shapes.Add(new List<IList<LayPt>> { p.Q });
            if (L.RingOuter != null && L.RingInner != null)
                shapes.Add(RingShape(L, q => L.Frame.ToWorld(q)));
            foreach (var k in L.Keep)
                shapes.Add(new List<IList<LayPt>> { L.Frame.ToWorld(k) });
            if (shapes.Count == 0) return new List<CarParkArea>();
            return CarParkFree.Union(shapes);
        }

        /// <summary>The end areas of every straight row, less what fill bays cover.</summary>
        internal static List<List<LayPt>> Ends(CarParkLayout L)
        {
            // r.Ends is read as it stands, so this reflects the last RowBuilder.SetEnds call for
            // each row.
            var fill = FillQuads(L);
            var o = new List<List<LayPt>>();
            foreach (var r in L.Rows)
                if (!r.Curve) o.AddRange(EndsOf(r, fill));
            return o;
        }

        internal static List<List<LayPt>> FillQuads(CarParkLayout L)
        {
            var o = new List<List<LayPt>>();
            foreach (var r in L.Rows)
            {
                if (!r.Fill) continue;
                // Every slot of a fill row is included, whatever its type.
                foreach (var s in r.Slots)
                    if (s.Q != null) o.Add(s.Q);
            }
            return o;
        }

        internal static List<List<LayPt>> EndsOf(CarParkRow r, List<List<LayPt>> fill)
        {
            var o = new List<List<LayPt>>();
            foreach (var end in r.Ends)
            {
                // Each end area is cut by each fill quad in turn. Every piece that still overlaps
                // is split again by the next quad.
                var parts = new List<List<LayPt>> { end };
                foreach (var f in fill)
                {
                    if (!CarParkGeom.BoxesMeet(end, f, 0)) continue;
                    var cut = new List<List<LayPt>>();
                    foreach (var p in parts)
                    {
                        if (CarParkGeom.QuadsOverlap(p, f, 1)) cut.AddRange(Minus(p, f));
                        else cut.Add(p);
                    }
                    parts = cut;
                }
                foreach (var p in parts)
                    if (p.Count >= 3 && CarParkGeom.Area(p) > 2500) o.Add(p);
            }
            return o;
        }

        /// <summary>A polygon less a convex cutter, as the pieces outside each
        /// of the cutter's edges.</summary>
        public static List<List<LayPt>> Minus(IList<LayPt> poly, IList<LayPt> cutter)
        {
            var o = new List<List<LayPt>>();
            var cut = new List<LayPt>(cutter);
            // The cutter is made positive in signed area so its outside lies to the right of each
            // edge. The result holds only for a convex cutter.
            if (CarParkGeom.SignedArea(cut) < 0) cut.Reverse();
            var left = new List<LayPt>(poly);
            for (int i = 0; i < cut.Count && left.Count >= 3; i++)
            {
                LayPt a = cut[i];
                LayPt b = cut[(i + 1) % cut.Count];
                // Example: poly 0..10 square, cutter 5..15 square. The first edge cuts off 0..10 ×
                // 0..5, and the last edge cuts off 0..5 × 5..10. The overlap is left behind.
                var outside = Half(left, a, b, false);
                if (outside != null && outside.Count >= 3 && CarParkGeom.Area(outside) > 1) o.Add(outside);
                // A null half becomes an empty list, which ends the loop.
                left = Half(left, a, b, true) ?? new List<LayPt>();
            }
            return o;
        }

        /// <summary>The part of a polygon on one side of the line through
        /// <paramref name="a"/> and <paramref name="b"/>, or null.</summary>
        private static List<LayPt> Half(List<LayPt> poly, LayPt a, LayPt b, bool left)
        {
            LayPt d = b - a;
            var o = new List<LayPt>();
            // Positive for the wanted side. Points exactly on the line are kept by both halves.
            Func<LayPt, double> side = q => (left ? 1 : -1) * d.Cross(q - a);
            for (int i = 0; i < poly.Count; i++)
            {
                LayPt cur = poly[i];
                LayPt prev = poly[(i - 1 + poly.Count) % poly.Count];
                double sc = side(cur);
                double sp = side(prev);
                if (sc >= 0)
                {
                    // When the edge crosses the line, the crossing point is interpolated at sp /
                    // (sp − sc) along it.
                    if (sp < 0) o.Add(prev + (cur - prev) * (sp / (sp - sc)));
                    o.Add(cur);
                }
                else if (sp >= 0)
                    o.Add(prev + (cur - prev) * (sp / (sp - sc)));
            }
            o = CarParkGeom.Clean(o, 0.01);
            if (o.Count < 3) return null;
            return o;
        }

        // ----------------------------------------------------- the index

        /// <summary>Polygons bucketed on a 10 m grid.</summary>
        private sealed class Index
        {
            /// <summary>
            /// 10000 mm cells. Add registers each polygon in every cell its box covers.
            /// </summary>
            private const double Cell = 10000;
            private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();
            public readonly List<List<LayPt>> Polys = new List<List<LayPt>>();
            /// <summary>
            /// Convex polygons are overlap-tested with QuadsOverlap, others with Overlap.
            /// </summary>
            private readonly List<bool> _convex = new List<bool>();
            private readonly List<double[]> _box = new List<double[]>();
            /// <summary>
            /// Per-polygon query stamps, so a polygon spread over several cells is yielded once.
            /// One query must finish enumerating before another starts, since they share the stamp.
            /// </summary>
            private readonly List<int> _seen = new List<int>();
            private int _stamp;

            private static long K(long i, long j)
            {
                // Packs two cell indices into one key with the multiplier 1000003.
                return i * 1000003L + j;
            }

            public void Add(IList<LayPt> q)
            {
                if (q == null || q.Count < 3) return;
                int n = Polys.Count;
                // The polygon is copied, so changes to the caller's list later do not reach the
                // index.
                Polys.Add(new List<LayPt>(q));
                _convex.Add(CarParkGeom.Convex(q));
                double x0, y0, x1, y1;
                CarParkGeom.Box(q, out x0, out y0, out x1, out y1);
                _box.Add(new[] { x0, y0, x1, y1 });
                for (long i = (long)Math.Floor(x0 / Cell); i <= (long)Math.Floor(x1 / Cell); i++)
                    for (long j = (long)Math.Floor(y0 / Cell); j <= (long)Math.Floor(y1 / Cell); j++)
                    {
                        List<int> cell;
                        if (!_cells.TryGetValue(K(i, j), out cell)) _cells[K(i, j)] = cell = new List<int>();
                        cell.Add(n);
                    }
            }

            private IEnumerable<int> Near(IList<LayPt> q)
            {
                double x0, y0, x1, y1;
                CarParkGeom.Box(q, out x0, out y0, out x1, out y1);
                // The stamp is bumped when enumeration begins, and _seen grows to cover polygons
                // added since the last query.
                _stamp++;
                while (_seen.Count < Polys.Count) _seen.Add(0);
                for (long i = (long)Math.Floor(x0 / Cell); i <= (long)Math.Floor(x1 / Cell); i++)
                    for (long j = (long)Math.Floor(y0 / Cell); j <= (long)Math.Floor(y1 / Cell); j++)
                    {
                        List<int> cell;
                        if (!_cells.TryGetValue(K(i, j), out cell)) continue;
                        foreach (int k in cell)
                        {
                            if (_seen[k] == _stamp) continue;
                            _seen[k] = _stamp;
                            yield return k;
                        }
                    }
            }

            public IEnumerable<List<LayPt>> Around(IList<LayPt> q)
            {
                foreach (int i in Near(q))
                    yield return Polys[i];
            }

            public bool Hits(IList<LayPt> q, double tol)
            {
                foreach (int i in Near(q))
                {
                    var p = Polys[i];
                    // Boxes are compared first as a cheap filter before the full overlap test at
                    // tol.
                    if (!CarParkGeom.BoxesMeet(q, p, -tol)) continue;
                    if (_convex[i] ? CarParkGeom.QuadsOverlap(q, p, tol) : CarParkGeom.Overlap(q, p, tol))
                        return true;
                }
                return false;
            }

            public bool Near(LayPt pt, double tol)
            {
                var box = new List<LayPt> { pt - new LayPt(tol, tol), pt + new LayPt(tol, tol), pt };
                foreach (int i in Near(box))
                {
                    var p = Polys[i];
                    if (!CarParkGeom.BoxesMeet(box, p, 0)) continue;
                    if (CarParkGeom.InPoly(pt, p) || EdgeDist(pt, p) < tol) return true;
                }
                return false;
            }

            public bool Holds(LayPt pt)
            {
                List<int> cell;
                // Only the point's own cell is searched. That is enough because each polygon sits
                // in every cell its box touches.
                if (!_cells.TryGetValue(K((long)Math.Floor(pt.X / Cell), (long)Math.Floor(pt.Y / Cell)), out cell))
                    return false;
                foreach (int i in cell)
                {
                    double[] b = _box[i];
                    if (pt.X < b[0] || pt.X > b[2] || pt.Y < b[1] || pt.Y > b[3]) continue;
                    if (CarParkGeom.InPoly(pt, Polys[i])) return true;
                }
                return false;
            }
        }
    }
}
