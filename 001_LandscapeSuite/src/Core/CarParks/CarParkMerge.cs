using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

// Where two fans of bays meet at a shallow angle past the end of an aisle, the aisle is ended at
// the cross aisle beyond the meeting, the stretch of ring edge there is kept for a row of bays
// along it, short runs of bays left in the wedge give way to the paving, and a sharp island end is
// rounded off with its tip given back to the paving as a gore.
namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// Works in a frame where aisles run along x. A run spans x from Lo to Hi, and its band spans y
    /// from Y0 to Y1.
    /// </summary>
    public static class CarParkMerge
    {
        /// <summary>
        /// This is the profile key for the widest angle, in degrees, at which a run end and the
        /// land's edge count as meeting.
        /// </summary>
        public const string Key      = "aisle_meet_deg";
        public const double DefaultDeg = 30.0;
        public const string GoreRole = "gore";
        /// <summary>
        /// An aisle piece smaller than this area, 0.5 m² in mm², is never turned into a gore.
        /// </summary>
        public const double TipLeastMm2 = 500000.0;

        /// <summary>
        /// Each thread has its own copy, so switching this off on one thread leaves layouts on
        /// other threads untouched.
        /// </summary>
        [ThreadStatic]
        internal static bool Off;

        /// <summary>
        /// Only values strictly between 0 and 90 are taken from the profile. Zero, negative, 90 or
        /// more fall back to 30.
        /// </summary>
        public static double MaxDeg(CarParkProfile p) =>
            p != null && p[Key] > 0 && p[Key] < 90 ? p[Key] : DefaultDeg;

        // The least width of an island, from the profile where it is given
        private static double Least(CarParkProfile p) => p != null && p["island_min"] > 0 ? p["island_min"] : 1500;

        // and the least length of an island
        private static double LeastL(CarParkProfile p) => p != null && p["island_min_l"] > 0 ? p["island_min_l"] : 2500;

        // The fewest bays a run may have to be kept, never fewer than 2: for every 4 the least is 2,
        // for every 5 the least is 3.
        internal static int RowLeast(int every) => Math.Max(2, (int)Math.Ceiling(Math.Max(1, every) / 2.0 - 1e-9));

        // The place at one end of a run where the land's edge beside that end closes in on it at
        // less than maxDeg, or null where it does not, or where a connector already ends the run
        // there.
        internal static AisleMeet AtEnd(CarParkRegion O2, double x0, double x1, double y0, double y1,
                                        bool lo, IList<List<LayPt>> conns, double maxDeg)
        {
            double runLen = y1 - y0;
            // A band 100 mm tall or less, or a run of no length, is too thin to read an angle
            // from.
            if (runLen <= 100 || x1 - x0 <= 0) return null;
            double xe = lo ? x0 : x1;                   // the end being read, on the run
            // a connector crossing this end already ends the run here
            if (conns != null)
                foreach (var c in conns)
                {
                    double a, b;
                    // A connector counts when its x range inside the band reaches the end, with 1
                    // mm of slack on each side. The band is shrunk by 1 mm so a connector only
                    // touching its top or bottom does not count.
                    if (c != null && c.Count >= 3 && CarParkGeom.XRangeInSlab(c, y0 + 1, y1 - 1, out a, out b) && a <= xe + 1 && b >= xe - 1) return null;
                }
            // -2, not -1, at the high side: one below the band's high is still inside it
            if (!Side(O2, y0 + 1, xe, lo, out double nx0) || !Side(O2, y1 - 2, xe, lo, out double nx1)) return null;
            // This is how far the edge moves across x over the height of the band.
            double w = Math.Abs(nx1 - nx0);
            // An edge that moves less than 1 mm runs square to the run, so it is no shallow
            // meeting.
            if (w < 1) return null;
            // This is the angle between the edge and the run. For example, a band 5000 tall whose
            // edge moves 10000 across gives atan(0.5) ≈ 26.6°, which is a meeting under the
            // default 30°.
            double deg = Math.Atan2(runLen, w) * 180.0 / Math.PI;
            if (deg >= maxDeg) return null;
            // The meeting sits at the middle of the edge stretch. StretchMm is that stretch's
            // length: for 5000 by 10000 it is √(25e6 + 100e6) ≈ 11180.
            return new AisleMeet { At = new LayPt((nx0 + nx1) / 2, (y0 + y1) / 2), Deg = deg, StretchMm = Math.Sqrt(runLen * runLen + w * w) };
        }

        // The edge of the land at height y nearest the run's end xe: the low edge of the span just
        // inside it at lo, the high edge otherwise
        private static bool Side(CarParkRegion R, double y, double xe, bool lo, out double x)
        {
            x = 0;
            // Reads 5 mm inside the run, so the span found is the one holding the run's end and
            // not a neighbour touching it.
            double xin = lo ? xe + 5 : xe - 5;
            foreach (var sp in CarParkGeom.BandSpans(R, y, y + 1, 0))
            {
                // The first span that holds the point is used.
                if (sp[0] <= xin && sp[1] >= xin) { x = lo ? sp[0] : sp[1]; return true; }
            }
            return false;
        }

        // Ends each run whose end meets the land's edge at a shallow angle at the nearest cross
        // aisle beyond the meeting, records why where none could be found, and keeps the stretches
        // of the ring edge at those places.
        internal static void Resolve(CarParkContext c, CarParkLayout L, List<Seg> segs,
                                     List<List<LayPt>> conns, CarParkRegion O2)
        {
            // Cleared first so repeated calls never add up old meetings, reasons or lines.
            L.Merged.Clear(); L.MergeWhy.Clear(); L.MergeLines = new List<List<LayPt>>();
            if (Off || segs == null || O2 == null) return;
            double maxDeg = MaxDeg(c.P);
            foreach (var seg in segs)
                for (int k = 0; k < 2; k++)
                {
                    bool lo = k == 0;
                    // A run shorter than its band is tall is not read at either end.
                    if (seg.Hi - seg.Lo < seg.Y1 - seg.Y0) break;
                    var m = AtEnd(O2, seg.Lo, seg.Hi, seg.Y0, seg.Y1, lo, conns, maxDeg);
                    if (m == null) continue;
                    // the nearest cross aisle past this end: the end is taken past it
                    double xt = double.NaN, wt = double.NaN;
                    foreach (var ln in conns ?? new List<List<LayPt>>())
                    {
                        double xa, xb;
                        if (ln == null || ln.Count < 3 || !CarParkGeom.XRangeInSlab(ln, seg.Y0 + 1, seg.Y1 - 1, out xa, out xb)) continue;
                        // At the low end, take the connector that starts at or past Lo and ends
                        // before Hi, with the smallest start. At the high end, the mirror: the
                        // connector with the largest end. xt is that connector's far side, so the
                        // run is taken past the whole cross aisle.
                        if (lo ? xa >= seg.Lo - 1 && xb < seg.Hi - 1 && (double.IsNaN(wt) || xa < wt)
                               : xb <= seg.Hi + 1 && xa > seg.Lo + 1 && (double.IsNaN(wt) || xb > wt)) { wt = lo ? xa : xb; xt = lo ? xb : xa; }
                    }
                    // MergeWhy is kept in world coordinates. L.Merged stays in the frame.
                    if (double.IsNaN(xt)) { m.Why = "no cross aisle past the meeting to end the aisle at"; L.MergeWhy.Add(new KeyValuePair<LayPt, string>(L.Frame.ToWorld(m.At), m.Why)); }
                    else
                    {
                        // the run gives way to the cross aisle past the meeting
                        if (lo) seg.Lo = xt; else seg.Hi = xt;
                        // Only meetings that were ended are recorded in Merged. RingRows relies on
                        // this.
                        L.Merged.Add(m);
                    }
                }
            // a run trimmed shorter than it is wide is no longer an aisle
            segs.RemoveAll(s => s.Hi - s.Lo < s.Y1 - s.Y0);
            // the stretches are kept at every meeting, ended or not
            var atPts = new List<LayPt>(L.Merged.Select(m => m.At));
            // Reasons were stored in world coordinates, so they are brought back into the frame to
            // match O2.
            foreach (var mw in L.MergeWhy) atPts.Add(L.Frame.ToFrame(mw.Key));
            // MergeLines stay in the frame. Noses converts them to world.
            L.MergeLines = Stretches(O2.Outer, maxDeg, atPts);
        }

        // Marks each edge of a closed ring that runs at less than maxDeg and at least minDeg off
        // level; an edge too short to measure takes its neighbour's mark.
        private static bool[] NarrowEdges(IList<LayPt> ring, double maxDeg, double minDeg)
        {
            int n = ring.Count;
            var keep = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // Edge i runs from vertex i to the next, and the last edge closes the ring back to
                // vertex 0.
                var e = ring[(i + 1) % n] - ring[i];
                // An edge under 1 mm copies the mark of the edge before it. At index 0 there is
                // none before, so it is unmarked.
                if (e.Length < 1) { keep[i] = i > 0 && keep[i - 1]; continue; }     // joins its neighbour
                // This is the angle off level, folded into 0–90°, so the direction of travel along
                // the ring does not matter.
                double deg = Math.Atan2(Math.Abs(e.Y), Math.Abs(e.X)) * 180.0 / Math.PI;
                keep[i] = deg < maxDeg && deg >= minDeg;
            }
            return keep;
        }

        // Adds rows of bays along the inner ring's stretches at the places where two fans met,
        // clear of everything already laid, facing paving; returns the number of bays added.
        internal static int RingRows(CarParkContext c, CarParkLayout L)
        {
            // With no ended meetings there are no stretches to lay along.
            if (Off || L == null || L.Merged.Count == 0 || L.RingInner == null || L.RingOuter == null) return 0;
            CarParkProfile p = c.P;
            double bayL = p.BayL;
            double least = Least(p);
            double maxDeg = MaxDeg(p);
            List<LayPt> inner = L.RingInner;
            if (inner.Count < 3) return 0;
            var O2 = new CarParkRegion(inner, null);
            var O1 = new CarParkRegion(L.RingOuter, null);
            CarParkFrame frame = L.Frame;
            // everything already laid, in the frame
            var taken = new Grid();
            foreach (var rows in new[] { L.Rows, L.EdgeRows })
                foreach (var row in rows)
                    foreach (var s in row.Slots)
                        if (s.Q != null && s.T != "skipgone" && s.T != "skip") taken.Add(s.Q);
            foreach (var row in L.Rows)
                foreach (var q in row.Ends) taken.Add(q);
            foreach (var a in L.Aisles) taken.Add(a);
            foreach (var cn in L.Conns) taken.Add(cn);
            foreach (var s in L.Strips) taken.Add(s);
            foreach (var b in L.Bends) { taken.Add(b.Region); taken.Add(b.Fill); taken.Add(b.Middle); taken.Add(b.Corner); }
            foreach (var x in L.Extra)
                if (x != null && x.Count >= 3) taken.Add(frame.ToFrame(x));
            if (L.Throat != null) taken.Add(L.Throat);
            var ringIsl = new Grid();
            foreach (var y in c.RingIslands ?? new List<List<LayPt>>()) ringIsl.Add(frame.ToFrame(y));
            var corner = new Grid();
            foreach (var b in L.Bends)
                if (b.Corner != null) corner.Add(b.Corner);
            // paving: between the two rings, off the ring islands and the bend corners
            Func<LayPt, bool> paved = pt => O1.Contains(pt) && !O2.Contains(pt) && !ringIsl.Holds(pt) && !corner.Holds(pt);
            // The inner ring's winding is passed on, so the bays are laid to the correct side of
            // the stretch whichever way the ring runs.
            int sign = CarParkGeom.SignedArea(inner) > 0 ? 1 : -1;
            int rowLeast = RowLeast(c.Every);
            int added = 0;
            var mine = new Grid();
            foreach (var stretch in Stretches(inner, maxDeg, L.Merged.Select(m => m.At)))
            {
                // Bays are tried at 100 mm steps. The bay a slot holds is claimed in `mine` as
                // soon as it is accepted, so later slots on this or another stretch cannot overlap
                // it.
                var slots = CurveBays.Facing(stretch, bayL, sign, p, 100, sl =>
                {
                    var q = sl.Q;
                    if (!Inside(O2, q) || taken.Hits(q, 5) || mine.Hits(q, 5)) return false;
                    if (!Opens(q, paved)) return false;
                    var grown = Grown(q, least);
                    // The bay widened and lengthened by the least island width must still have its
                    // far corners inside the inner ring and must meet nothing laid. This leaves
                    // room for an island behind and beside it.
                    if (!O2.Contains(grown[2]) || !O2.Contains(grown[3]) || taken.Hits(grown, 5)) return false;
                    mine.Add(q);
                    return true;
                }, pt => O2.Contains(pt) && !taken.Holds(pt) && !mine.Holds(pt));
                // each unbroken run of bays is its own row, kept only when long enough
                int i = 0;
                while (i < slots.Count)
                {
                    int j = i + 1;
                    while (j < slots.Count && CarParkGeom.Dist(slots[j - 1].Q[1], slots[j].Q[0]) < 20) j++;
                    var run = slots.GetRange(i, j - i);
                    CarParkLayouts.EveryNAlong(run, c.Every);
                    int bays = run.Count(s => s.T == "bay");
                    // Only bays are counted against the least, so runs made up mostly of every-Nth
                    // islands do not count as full.
                    if (bays >= rowLeast)
                    {
                        var row = new CarParkRow { Curve = true, Fill = true, AlongRing = true, W = p.BayW };
                        row.Slots.AddRange(run);
                        L.Rows.Add(row);
                        added += bays;
                    }
                    i = j;
                }
            }
            return added;
        }

        // The runs of narrow edges of a closed ring nearest each of the given points, each run taken
        // once, as open polylines.
        internal static List<List<LayPt>> Stretches(IList<LayPt> ring, double maxDeg, IEnumerable<LayPt> at)
        {
            var stretches = new List<List<LayPt>>();
            int n = ring != null ? ring.Count : 0;
            if (n < 3) return stretches;
            // Edges within 0.5° of level are left out, so a level edge never starts or extends a
            // stretch.
            var keep = NarrowEdges(ring, maxDeg, 0.5);
            var used = new bool[n];
            foreach (var pt in at)
            {
                // the edge nearest the meeting point, and no other
                int best = -1; double bestDist = double.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    double d = CarParkGeom.SegDist(pt, ring[i], ring[(i + 1) % n]);
                    if (d < bestDist) { bestDist = d; best = i; }
                }
                // The nearest edge must itself be narrow. An edge already in a stretch is not
                // taken again, so two meetings on one stretch give one polyline.
                if (best < 0 || !keep[best] || used[best]) continue;
                // the whole ordered run of narrow edges this one is a member of, taken once
                int a = best, b = best, guard;
                // Walks back, then forward, over neighbouring narrow edges. The guard and the
                // check against the other end stop the walk when the whole ring is narrow.
                for (guard = 0; keep[(a - 1 + n) % n] && (a - 1 + n) % n != b && guard++ < n; a = (a - 1 + n) % n) { }
                for (guard = 0; keep[(b + 1) % n] && (b + 1) % n != a && guard++ < n; b = (b + 1) % n) { }
                var pl = new List<LayPt>();
                // Each edge adds its start point, and the last edge also adds its end point, so k
                // edges give k + 1 points.
                for (int i = a; ; i = (i + 1) % n) { used[i] = true; pl.Add(ring[i]); if (i == b) { pl.Add(ring[(i + 1) % n]); break; } }
                stretches.Add(pl);
            }
            return stretches;
        }

        private static bool InWedge(LayPt p, List<List<LayPt>> lines, double reach)
        {
            foreach (var sl in lines)
                for (int i = 0; i + 1 < sl.Count; i++)
                {
                    // Edges shorter than 1 mm are skipped to avoid dividing by almost nothing.
                    var p0 = sl[i]; var v = sl[i + 1] - p0; double d2 = v.Dot(v);
                    if (d2 < 1) continue;
                    double u = (p - p0).Dot(v) / d2;
                    // Only the perpendicular foot within the segment counts, so points beyond a
                    // stretch's ends are not in the wedge.
                    if (u >= 0 && u <= 1 && CarParkGeom.Dist(p, p0 + v * u) < reach) return true;
                }
            return false;
        }

        // Every corner of the bay and the middle of each of its sides must be inside the region or
        // close to its edge: within 50 mm for the near edge and its corners, 1 mm elsewhere
        private static bool Inside(CarParkRegion R, List<LayPt> q)
        {
            for (int i = 0; i < 4; i++)
            {
                var c = q[i];
                var m = (q[i] + q[(i + 1) % 4]) * 0.5;
                bool across = i == 0;
                // Corners 0 and 1, the near edge, may stand up to 50 mm outside. The far corners
                // may stand only 1 mm outside.
                if (!R.Contains(c)) { if (R.DistToEdge(c) > (i <= 1 ? 50 : 1)) return false; }
                // Only the midpoint of the near edge, side 0, gets the 50 mm slack.
                if (!R.Contains(m)) { if (R.DistToEdge(m) > (across ? 50 : 1)) return false; }
            }
            return true;
        }

        // Whether the bay's near edge opens on to paving: a point 0.3 m out from it, along the
        // direction between its two long sides, is paved at several places along the edge
        private static bool Opens(List<LayPt> q, Func<LayPt, bool> paved)
        {
            var na = q[0]; var nb = q[1];                         // the bay's near edge, on the aisle
            var left = Unit(q[0] - q[3]);                         // along the bay, far end to near end
            var right = Unit(q[1] - q[2]);
            // Five samples along the near edge. Each one's direction is blended between the two
            // long sides, so the test also holds for wedge-shaped curve bays.
            foreach (double f in new[] { 0.05, 0.25, 0.5, 0.75, 0.95 })
            {
                var dir = Unit(left + (right - left) * f);
                // A single unpaved sample rejects the bay.
                if (!paved(na + (nb - na) * f + dir * 300)) return false;     // 0.3 m off the edge
            }
            return true;
        }

        // The bay widened by d on each side along its near edge and lengthened by d at its far end
        private static List<LayPt> Grown(List<LayPt> q, double d)
        {
            var u = Unit(q[1] - q[0]);
            var w = Unit(q[3] - q[0]);
            var v = Unit(q[2] - q[1]);
            // q[0] and q[1] are pushed out along the near edge. q[2] and q[3] are pushed out along
            // their sides and sideways. For d = 1500 the bay gains 3000 across its near edge.
            return new List<LayPt> { q[0] - u * d, q[1] + u * d, q[2] + v * d + u * d, q[3] + w * d - u * d };
        }

        private static LayPt Unit(LayPt v)
        {
            // A vector too short to scale comes back as zero and is not normalised.
            double l = v.Length; return l < 1e-12 ? new LayPt(0, 0) : new LayPt(v.X / l, v.Y / l);
        }

        // Drops runs of bays shorter than RowLeast that stand in a wedge beside one of the merge
        // stretches, unless a bay along the ring backs on to them; the dropped bays give way to the
        // paving. Returns the number dropped.
        internal static int Wedges(CarParkContext c, CarParkLayout L)
        {
            if (Off || L == null || L.Family != "zones" || L.RingInner == null || L.RingInner.Count < 3) return 0;
            CarParkProfile p = c.P;
            double maxDeg = MaxDeg(p);
            // This is the depth of two bays, a 90° aisle and an island. For example, bays 5000
            // long, an aisle 6000 wide and an island 1500 give 17500.
            double reach = 2 * p.BayL + p.Aisle(90) + Least(p);
            if (L.MergeLines == null || L.MergeLines.Count == 0) return 0;     // no place where two fans meet: nothing to do
            int least = RowLeast(c.Every);
            int dropped = 0;
            var along = new List<List<LayPt>>();
            {
                foreach (var row in L.Rows)
                    if (row.AlongRing)                                // bays laid along the ring
                        foreach (var s in row.Slots)
                            if (s.T == "bay" && s.Q != null) along.Add(s.Q);
            }
            // a run is in a wedge when any of its bays has its centroid within reach of a stretch
            Func<LayPt, bool> inWedge = pt => InWedge(pt, L.MergeLines, reach);
            foreach (var row in L.Rows)
            {
            // only filled rows, not those laid along the ring
            if (!row.Fill || row.AlongRing) continue;
            var drop = new HashSet<CarParkSlot>();
            int i = 0;
            while (i < row.Slots.Count)
            {
                if (row.Slots[i].T != "bay" || row.Slots[i].Q == null) { i++; continue; }
                int j = i + 1;
                while (j < row.Slots.Count && row.Slots[j].T == "bay" && row.Slots[j].Q != null && CarParkGeom.Dist(row.Slots[j - 1].Q[1], row.Slots[j].Q[0]) < 20) j++;
                var run = row.Slots.GetRange(i, j - i);
                // A run counts as backed when one of its bays shares a long side, within 20 mm,
                // with a bay laid along the ring, matched on either side.
                bool behind = run.Any(s => along.Any(a => CarParkGeom.Dist(a[1], s.Q[0]) < 20 && CarParkGeom.Dist(a[2], s.Q[3]) < 20 || CarParkGeom.Dist(a[0], s.Q[1]) < 20 && CarParkGeom.Dist(a[3], s.Q[2]) < 20));
                // A short run is dropped only when it is unbacked and at least one of its bays has
                // its centroid in the wedge.
                if (run.Count < least && !behind && run.Any(s => inWedge(CarParkGeom.Centroid(s.Q))))
                    foreach (var s in run) drop.Add(s);
                i = j;
            }
            if (drop.Count == 0) continue;
            dropped += drop.Count;
            // Dropped bays are handed to GaveWay so they are returned to paving.
            foreach (var s in drop) if (s.Q != null) L.GaveWay.Add(s.Q);
            row.Slots.RemoveAll(s => drop.Contains(s));
            }
            // Filled rows left with no slots are removed. Other rows stay even when empty.
            L.Rows.RemoveAll(r => r.Fill && r.Slots.Count == 0);
            return dropped;
        }

        // Rounds the sharp ends of islands that face the paving, up to four times per island,
        // adding each cut-off tip as a gore piece, and turns a sharp aisle piece lying in a wedge,
        // too small for an island, into a gore.
        internal static void Noses(CarParkContext c, CarParkLayout L, List<CarParkPiece> P)
        {
            if (Off || P == null) return;
            CarParkProfile p = c != null ? c.P : null;
            double maxDeg = MaxDeg(p);
            double least = Least(p);
            double leastL = LeastL(p);
            // The nose is cut where the island reaches this width. It is never narrower than the
            // least island width.
            double start = p != null && p["island_start"] > 0 ? Math.Max(least, p["island_start"]) : Math.Max(least, 2500);
            Func<LayPt, bool> inSite = CarParkPreview.InSite(L);
            var solid = P.Where(x => x.Q != null && x.Q.Count >= 3 && (CarParkTypes.IsBay(x.Role) || x.Role == "zone" || CarParkIslands.Roles.Contains(x.Role))).ToList();
            var gores = new List<CarParkPiece>();
            var bays = P.Where(x => x.Q != null && x.Q.Count >= 3 && CarParkTypes.IsBay(x.Role)).Select(x => (IList<LayPt>)x.Q).ToList();
            var lines = L != null && L.MergeLines != null ? L.MergeLines.Select(l => L.Frame.ToWorld(l)).ToList() : new List<List<LayPt>>();
            // Used when no profile is given.
            double reach = p != null ? 2 * p.BayL + p.Aisle(90) + least : 18500;
            foreach (var pc in P)
            {
                if (pc.Q == null || pc.Q.Count < 3) continue;
                if (CarParkIslands.Roles.Contains(pc.Role))
                {
                    // Each pass cuts one corner and the next pass works on the shortened shape.
                    // The loop stops early when nothing more can be cut.
                    for (int k = 0; k < 4; k++)
                    {
                        List<LayPt> gore;
                        var q = Nose(pc.Q, maxDeg, start,
                            pt => (inSite == null || inSite(pt)) && !solid.Any(o => !ReferenceEquals(o, pc) && CarParkGeom.InPoly(pt, o.Q)),
                            out gore, bays.Where(b => CarParkGeom.BoxesMeet(b, pc.Q, 10)).ToList());
                        if (q == null) break;
                        pc.Q = q;
                        if (gore != null) gores.Add(new CarParkPiece { Role = GoreRole, Q = gore, Row = "nose" });
                    }
                }
                else if (pc.Role == "aisle" && lines.Count > 0 && InWedge(CarParkGeom.Centroid(pc.Q), lines, reach)
                         && CarParkGeom.Area(pc.Q) >= TipLeastMm2 && !CarParkIslands.Fits(pc.Q, least, leastL, DefaultDeg)
                         && SharpCorner(pc.Q, maxDeg) >= 0)
                {
                    // The piece keeps its outline and is only re-labelled as a gore.
                    pc.Role = GoreRole;
                    pc.Row = "tip";
                }
            }
            P.AddRange(gores);
        }

        // The index of the first corner of the polygon sharper than maxDeg, or -1
        private static int SharpCorner(IList<LayPt> q0, double maxDeg)
        {
            var q = CarParkGeom.Clean(q0, 20);
            int n = q.Count;
            if (n < 3) return -1;
            // The turn is multiplied by the winding, so convex corners turn positive whichever way
            // the polygon runs.
            double sign = Math.Sign(CarParkGeom.SignedArea(q));
            for (int i = 0; i < n; i++)
            {
                var prev = q[(i - 1 + n) % n];
                var here = q[i];
                var next = q[(i + 1) % n];
                var e1 = here - prev;
                var e2 = next - here;
                if (e1.Length < 1 || e2.Length < 1) continue;
                double turn = Math.Atan2(e1.Cross(e2), e1.Dot(e2)) * sign;
                // The interior angle is 180° minus the turn. For example, a turn of 160° leaves
                // 20°, which is sharp under 30°. Reflex corners are never returned.
                if (turn > 0 && 180 - turn * 180.0 / Math.PI < maxDeg) return i;
            }
            return -1;
        }

        // Cuts the first sharp corner of the polygon that faces paving back to where it is `least`
        // wide, rounding both new corners, and returns the shortened polygon with the cut-off tip in
        // gore; null where no corner can be cut.
        internal static List<LayPt> Nose(IList<LayPt> q0, double maxDeg, double least, Func<LayPt, bool> facesPaving,
                                         out List<LayPt> gore, IList<IList<LayPt>> bays = null)
        {
            gore = null;
            var q = CarParkGeom.Clean(q0, 20);
            if (q.Count < 3) return null;
            // Made counter-clockwise, so convex corners have a positive turn and the bisector
            // points inward.
            if (CarParkGeom.SignedArea(q) < 0) q.Reverse();
            int n = q.Count;
            for (int i = 0; i < n; i++)
            {
                LayPt V = q[i];
                LayPt prev = q[(i - 1 + n) % n];
                LayPt next = q[(i + 1) % n];
                if ((V - prev).Length < 1 || (next - V).Length < 1) continue;
                double turn = Math.Atan2((V - prev).Cross(next - V), (V - prev).Dot(next - V));
                if (turn <= 0 || (Math.PI - turn) * 180.0 / Math.PI >= maxDeg || CarParkIslands.BayTip(q, i, bays)) continue;
                // into the polygon, along the corner's bisector
                var u = Unit(Unit(prev - V) + Unit(next - V));
                // A bisector this short means the two sides run almost opposite, so the direction
                // is unreliable.
                if (u.Length < 0.5) continue;
                // Tests 600 mm outward from the tip.
                if (facesPaving != null && !facesPaving(V - u * 600)) continue;
                Func<int, LayPt> Q = k => q[(k % n + n) % n];
                // the point on the side walked in direction dir at depth s along the bisector
                Func<int, double, LayPt?> at = (dir, s) =>
                {
                    LayPt last = V; double lastDepth = 0;
                    for (int k = 1; k < n; k++)
                    {
                        LayPt pt = Q(i + dir * k);
                        double depth = (pt - V).Dot(u);
                        // A side that turns back toward the tip makes the width undefined past
                        // that depth.
                        if (depth < lastDepth - 1) return null;
                        if (depth >= s)
                        {
                            // The point is interpolated on the side edge that crosses the depth s.
                            double frac = (s - lastDepth) / Math.Max(1e-9, depth - lastDepth);
                            return last + (pt - last) * frac;
                        }
                        last = pt; lastDepth = depth;
                    }
                    return null;
                };
                Func<double, double> width = s =>
                {
                    LayPt? a = at(-1, s), b = at(1, s);
                    return a.HasValue && b.HasValue ? CarParkGeom.Dist(a.Value, b.Value) : double.NaN;
                };
                // the first depth, in steps, at which the corner is `least` wide, then narrowed down
                const double step = 250, maxDepth = 60000;
                double hi = step;
                while (hi <= maxDepth)
                {
                    double wd = width(hi);
                    if (double.IsNaN(wd)) { hi = double.NaN; break; }
                    if (wd >= least) break;
                    hi += step;
                }
                if (double.IsNaN(hi) || hi > maxDepth) continue;
                double lo = Math.Max(0, hi - step);
                // Bisected until within 1 mm, or for 30 halvings at most, keeping hi at a depth
                // that is already wide enough.
                for (int k = 0; k < 30 && hi - lo > 1; k++)
                {
                    double mid = (lo + hi) / 2;
                    double wd = width(mid);
                    if (!double.IsNaN(wd) && wd >= least) hi = mid; else lo = mid;
                }
                double cut = hi;
                LayPt o = at(-1, cut).Value, p = at(1, cut).Value;
                // the first vertex on each side past the cut
                int r = -1, t = -1;
                for (int k = 1; k < n; k++)
                    if ((Q(i - k) - V).Dot(u) >= cut) { r = ((i - k) % n + n) % n; break; }
                for (int k = 1; k < n; k++)
                    if ((Q(i + k) - V).Dot(u) >= cut) { t = ((i + k) % n + n) % n; break; }
                // r and t are the first vertices kept on each side. If they meet, nothing would be
                // left beyond the cut.
                if (r < 0 || t < 0 || r == t) continue;
                LayPt across = Unit(p - o), sideR = Unit(q[r] - o), sideT = Unit(q[t] - p);
                double rad = least / 2;
                // These are the angles at the cut's two ends between the cut line and each side,
                // and they set how far each fillet reaches.
                double angR = Math.Abs(Math.Atan2((sideR * -1.0).Cross(across), (sideR * -1.0).Dot(across)));
                double angT = Math.Abs(Math.Atan2(across.Cross(sideT), across.Dot(sideT)));
                double tanR = rad * Math.Tan(angR / 2), tanT = rad * Math.Tan(angT / 2);
                double span = CarParkGeom.Dist(o, p);
                // When both fillets do not fit across the cut, the radius and both tangent lengths
                // are scaled down together.
                if (tanR + tanT > span) { double f = span / (tanR + tanT); rad *= f; tanR *= f; tanT *= f; }
                // A fillet reaching past the next vertex would cut off more than the tip, so this
                // corner is skipped.
                if (tanR > CarParkGeom.Dist(o, q[r]) || tanT > CarParkGeom.Dist(p, q[t])) continue;
                var arcs = new List<LayPt>();
                Fillet(arcs, o + sideR * tanR, o + across * tanR, sideR * -1.0, rad, angR);
                Fillet(arcs, p - across * tanT, p + sideT * tanT, across, rad, angT);
                var ring = new List<LayPt>();
                // Walks from t around the far side to r, leaving out the tip and its vertices.
                for (int k = t; ; k = (k + 1) % n) { ring.Add(q[k]); if (k == r) break; }
                ring.AddRange(arcs);
                ring = CarParkGeom.Clean(ring, 0.5);
                // The shortened island must be simple and at least least² in area. For least =
                // 1500 that is 2.25 m².
                if (ring.Count < 3 || CarParkGeom.SelfIntersects(ring) || CarParkGeom.Area(ring) < least * least) continue;
                // the largest piece cut off is the gore
                gore = CarParkClip.Difference(new IList<LayPt>[] { q }, new IList<LayPt>[] { ring })
                    .Where(x => CarParkClip.Area(x) > 10000)
                    .OrderByDescending(x => CarParkClip.Area(x))
                    .Select(x => x.Outer)
                    .FirstOrDefault();
                return ring;
            }
            return null;
        }

        // Appends an arc of radius r turning through tau from t1 to t2, entering along din
        private static void Fillet(List<LayPt> o, LayPt t1, LayPt t2, LayPt din, double r, double tau)
        {
            // The centre lies to the left of the entry direction, which on a counter-clockwise
            // ring is the inside.
            var left = new LayPt(-din.Y, din.X);
            var centre = t1 + left * r;
            double a0 = Math.Atan2(t1.Y - centre.Y, t1.X - centre.X);
            // Each step is 8° at most, with at least three: a 90° turn gives 12.
            int steps = Math.Max(3, (int)Math.Ceiling(tau / (8 * Math.PI / 180)));
            for (int k = 0; k <= steps; k++)
            {
                double a = a0 + tau * k / steps;
                // The last point is set to t2 exactly, so rounding cannot leave a gap.
                o.Add(k == steps ? t2 : new LayPt(centre.X + r * Math.Cos(a), centre.Y + r * Math.Sin(a)));
            }
        }

        // The meetings still present at the ends of the laid aisles, in world coordinates, each with
        // the reason recorded near it, if any
        public static List<AisleMeet> Left(CarParkLayout L, CarParkProfile p)
        {
            var left = new List<AisleMeet>();
            if (L == null || L.Family != "zones" || L.RingInner == null || L.RingInner.Count < 3) return left;
            var O2 = new CarParkRegion(L.RingInner, null);
            double maxDeg = MaxDeg(p);
            foreach (var aisle in L.Aisles)
            {
                if (aisle == null || aisle.Count < 3) continue;
                double x0, y0, x1, y1;
                CarParkGeom.Box(aisle, out x0, out y0, out x1, out y1);
                // Only runs at least as long as they are tall are read, as in Resolve.
                if (x1 - x0 < y1 - y0) continue;
                for (int k = 0; k < 2; k++)
                {
                    var m = AtEnd(O2, x0, x1, y0, y1, k == 0, L.Conns, maxDeg);
                    if (m == null) continue;
                    m.At = L.Frame.ToWorld(m.At);
                    // The reason is matched by distance: the first recorded within 1 m of the
                    // meeting. With none, Why is empty.
                    var why = L.MergeWhy.FirstOrDefault(w => CarParkGeom.Dist(w.Key, m.At) < 1000);
                    m.Why = why.Value ?? "";
                    left.Add(m);
                }
            }
            return left;
        }

        // A bucket index of polygons by their boxes, so overlap and containment tests only look at
        // nearby ones
        private sealed class Grid
        {
            /// <summary>
            /// Cells are 10 m square in drawing units.
            /// </summary>
            private const double Cell = 10000;
            private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();
            private readonly List<List<LayPt>> _p = new List<List<LayPt>>();
            private readonly List<double[]> _box = new List<double[]>();

            /// <summary>
            /// Gives distinct keys while the j cell index stays below 1000003 in size.
            /// </summary>
            private static long K(long i, long j) => i * 1000003L + j;

            public void Add(IList<LayPt> q)
            {
                if (q == null || q.Count < 3) return;
                int idx = _p.Count;
                _p.Add(new List<LayPt>(q));
                double x0, y0, x1, y1;
                CarParkGeom.Box(q, out x0, out y0, out x1, out y1);
                _box.Add(new[] { x0, y0, x1, y1 });
                for (long i = (long)Math.Floor(x0 / Cell); i <= (long)Math.Floor(x1 / Cell); i++)
                    for (long j = (long)Math.Floor(y0 / Cell); j <= (long)Math.Floor(y1 / Cell); j++)
                    {
                        List<int> cell;
                        if (!_cells.TryGetValue(K(i, j), out cell)) _cells[K(i, j)] = cell = new List<int>();
                        cell.Add(idx);
                    }
            }

            private IEnumerable<int> Near(double x0, double y0, double x1, double y1)
            {
                var seen = new HashSet<int>();
                for (long i = (long)Math.Floor(x0 / Cell); i <= (long)Math.Floor(x1 / Cell); i++)
                    for (long j = (long)Math.Floor(y0 / Cell); j <= (long)Math.Floor(y1 / Cell); j++)
                    {
                        List<int> cell;
                        if (!_cells.TryGetValue(K(i, j), out cell)) continue;
                        foreach (int k in cell)
                            if (seen.Add(k)) yield return k;
                    }
            }

            public bool Hits(IList<LayPt> q, double tol)
            {
                double x0, y0, x1, y1;
                CarParkGeom.Box(q, out x0, out y0, out x1, out y1);
                foreach (int k in Near(x0, y0, x1, y1))
                {
                    var b = _box[k];
                    // The tolerance shrinks the box test, so boxes only touching within tol are
                    // skipped before the exact overlap test.
                    if (b[0] > x1 - tol || b[2] < x0 + tol || b[1] > y1 - tol || b[3] < y0 + tol) continue;
                    if (CarParkGeom.Overlap(q, _p[k], tol)) return true;
                }
                return false;
            }

            public bool Holds(LayPt pt)
            {
                foreach (int k in Near(pt.X, pt.Y, pt.X, pt.Y))
                {
                    var b = _box[k];
                    if (pt.X < b[0] || pt.X > b[2] || pt.Y < b[1] || pt.Y > b[3]) continue;
                    if (CarParkGeom.InPoly(pt, _p[k])) return true;
                }
                return false;
            }
        }
    }
}
