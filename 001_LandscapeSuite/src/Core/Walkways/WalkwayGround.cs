using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Walkways
{
    // What the ground under a walkway is.
    public sealed class WalkwayGround
    {
        public List<List<LayPt>> Aisles = new List<List<LayPt>>();   // closed polygons, world
        public List<List<LayPt>> Bays = new List<List<LayPt>>();
        public List<List<LayPt>> Others = new List<List<LayPt>>();
        public List<WalkwayIsland> Islands = new List<WalkwayIsland>();
        public List<List<LayPt>> Refuges = new List<List<LayPt>>();
        public List<LayPt> Site, RingOuter, RingInner;   // site polygon, world
        public LayPt? Door;                              // where the way came in

        public static WalkwayGround Of(CarParkLayout L, IList<LayPt> site, LayPt? door,
            IEnumerable<List<LayPt>> others = null,
            // the island a piece belongs to, with its own kind and kerb; without it
            // every island takes the layout's island kind
            Func<CarParkPiece, WalkwayIsland> islandOf = null)
        {
            // The site is copied, so later edits to the caller's list do not reach the ground.
            var g = new WalkwayGround { Site = site == null ? null : new List<LayPt>(site), Door = door };
            // With no layout only the site and door are known, and every point classifies as Own
            // or Outside.
            if (L == null) return g;
            foreach (var set in new List<List<List<LayPt>>> { L.Aisles, L.Conns, L.Mouths })
                if (set != null) foreach (var p in set)
                    if (p != null && p.Count >= 3) g.Aisles.Add(L.Frame.ToWorld(p));
            foreach (var pc in L.Pieces)
            {
                if (pc.Q == null || pc.Q.Count < 3) continue;
                if (CarParkTypes.IsBay(pc.Role)) { g.Bays.Add(pc.Q); continue; }
                if (pc.Role == "island" || pc.Role == "offer" || pc.Role == "end" || pc.Role == "strip")
                {
                    var own = islandOf == null ? null : islandOf(pc);
                    // Without a per-piece island the layout's kind is used, defaulting to
                    // Planting; a painted island gets no kerb and any other kind gets 150.
                    if (own == null) { string kind = string.IsNullOrEmpty(L.IslandKind) ? "Planting" : L.IslandKind; own = new WalkwayIsland { Fill = kind, KerbMm = kind == "Painted" ? 0 : 150 }; }
                    own.Q = pc.Q; g.Islands.Add(own);
                }
                else if (pc.Role == "aisle" || pc.Role == "entry" || pc.Role == "bend") g.Aisles.Add(pc.Q);
            }
            if (L.RingOuter != null && L.RingOuter.Count >= 3)
            {
                g.RingOuter = L.Frame.ToWorld(L.RingOuter);
                if (L.RingInner != null && L.RingInner.Count >= 3) g.RingInner = L.Frame.ToWorld(L.RingInner);
            }
            if (others != null) foreach (var p in others) if (p != null && p.Count >= 3) g.Others.Add(p);
            return g;
        }

        public WalkwayClass At(LayPt p) { WalkwayIsland x; return At(p, out x); }
        public WalkwayClass At(LayPt p, out WalkwayIsland island)
        {
            island = null;
            // The first match wins, so where shapes overlap a refuge beats an island, an island
            // beats a bay, and a bay beats an aisle.
            foreach (var q in Refuges) if (CarParkGeom.InPoly(p, q)) return WalkwayClass.Refuge;
            // An island with no kerb height is treated as painted whatever its fill, so it reads
            // as flush ground.
            foreach (var isl in Islands) if (CarParkGeom.InPoly(p, isl.Q)) { island = isl; return isl.Fill == "Painted" || isl.KerbMm <= 0 ? WalkwayClass.Painted : WalkwayClass.Island; }
            foreach (var q in Bays) if (CarParkGeom.InPoly(p, q)) return WalkwayClass.Bay;
            foreach (var q in Aisles) if (CarParkGeom.InPoly(p, q)) return WalkwayClass.Aisle;
            // Inside the outer ring but not inside the inner ring counts as aisle; without an
            // inner ring the whole ring area is aisle.
            if (RingOuter != null && CarParkGeom.InPoly(p, RingOuter) &&
                (RingInner == null || !CarParkGeom.InPoly(p, RingInner))) return WalkwayClass.Aisle;
            // With no usable site polygon nothing is ever Outside; unmatched points fall to Own.
            if (Site != null && Site.Count >= 3 && !CarParkGeom.InPoly(p, Site)) return WalkwayClass.Outside;
            return WalkwayClass.Own;
        }
        // no upstand to step over
        public static bool Flush(WalkwayClass c) { return c == WalkwayClass.Aisle || c == WalkwayClass.Bay || c == WalkwayClass.Painted || c == WalkwayClass.Refuge; }
        // which kind of edging hugs a run: aisle, bay, painted or refuge ground the
        // aisle kerb, a planted island planting, everything else paving
        public static string EdgeKind(WalkwayClass c, WalkwayIsland isl)
        {
            switch (c)
            {
                case WalkwayClass.Aisle: case WalkwayClass.Bay: case WalkwayClass.Painted: case WalkwayClass.Refuge: return "aisle";
                case WalkwayClass.Island: return isl != null && isl.Fill == "Paving" ? "paving" : "planting";
                default: return "paving";
            }
        }

        // The ribbon across the way at a station. When the station sits on a
        // boundary line it runs along that line; otherwise it is the station's
        // own normal, half the width (at least 1500) either side.
        public void EdgeAt(LayPt p, LayPt pathDir, double widthMm, out LayPt a, out LayPt b)
        {
            // the nearest boundary segment that is not a single point
            double best = double.MaxValue;
            LayPt d0 = default(LayPt), d1 = default(LayPt);
            var ribbons = new List<List<LayPt>>(Aisles);
            ribbons.AddRange(Bays);
            if (RingOuter != null) ribbons.Add(RingOuter);
            if (RingInner != null) ribbons.Add(RingInner);
            foreach (var pts in ribbons)
                for (int i = 0; i < pts.Count; i++)
                {
                    var o = pts[i]; var c = pts[(i + 1) % pts.Count];
                    // Edges under 1 are skipped so the direction below can be normalised without
                    // dividing by zero.
                    if (CarParkGeom.Dist(o, c) < 1.0) continue;
                    double dd = CarParkGeom.SegDist(p, o, c);
                    if (dd < best) { best = dd; d0 = o; d1 = c; }
                }
            // Each side reaches out by half the width, never less than 1500.
            double half = Math.Max(1500, widthMm / 2.0);
            // Within 50 of a boundary edge the station counts as lying on it.
            if (best <= 50)
            {
                // the boundary's own direction, from this station's foot along it.
                var dir = (d1 - d0); double dl = dir.Length; dir *= 1.0 / dl;
                double t = (p - d0).Dot(dir), len = CarParkGeom.Dist(d0, d1);
                // The ribbon always covers the whole edge and extends past it where the station
                // needs more. For example, with an edge of length 4000, t = 1000 and half = 1500,
                // a lies at -500 and b at 4000.
                a = d0 + dir * Math.Min(0, t - half);
                b = d0 + dir * Math.Max(len, t + half);
            }
            else
            {
                // This is the path direction turned a quarter-turn, so the ribbon lies across the
                // walkway.
                var nrm = new LayPt(-pathDir.Y, pathDir.X);
                a = p - nrm * half; b = p + nrm * half;
            }
        }

        // The direction of the nearest aisle or bay edge, when it lies within 1500.
        public LayPt? KerbDir(LayPt p)
        {
            double best = double.MaxValue; LayPt? dir = null;
            foreach (var set in new List<List<List<LayPt>>> { Aisles, Bays })
            foreach (var pts in set)
                for (int i = 0; i < pts.Count; i++)
                {
                    var o = pts[i]; var c = pts[(i + 1) % pts.Count];
                    double d = CarParkGeom.SegDist(p, o, c);
                    // A degenerate edge is never chosen, even when it is the nearest.
                    if (d < best && CarParkGeom.Dist(o, c) > 1.0)
                    { best = d; var dd = c - o; dir = dd * (1.0 / dd.Length); }
                }
            // Beyond 1500 no kerb counts as alongside, and the caller gets null.
            return best < 1500 ? dir : null;
        }
    }

    public sealed class WalkwayRun
    {
        public double S0, S1;
        public WalkwayClass Cls;
        public WalkwayIsland Island; // which island, when ON one
        public bool Flush;          // no upstand here, so no crossing
        /// <summary>
        /// S0 and S1 are positions along the walkway, so the length is measured along it.
        /// </summary>
        public double Length { get { return S1 - S0; } }
    }

    public sealed class WalkwayCut
    {
        public double S;       // cut centre on the walkway
        public KerbCutKind Kind;
        public KerbCutResult Result; // the access answer behind it
        public LayPt At { get { return Result == null ? new LayPt() : Result.Site.At; } } // where it goes
        public bool Own;
        public string Why = "";
        public string Beside = ""; // which line it goes through
    }

    // the kerb the walkway runs alongside on one side, as a range along it
    public sealed class WalkwayEdge
    {
        public int Side;
        public double S0, S1;
        public double Length { get { return S1 - S0; } }
        public string Kind = "";  // "aisle" · "paving" · "planting"
    }
    // One crossing: where it is and what it is.
    public sealed class WalkwayCrossing
    {
        public WalkwayCrossingSpan Span;     // where it is, in ground terms
        public WalkwayCrossingPlan Plan;     // what it is, on the sheet
        public double S0, S1;  // centreline extent, for place and count
        public string End = "";
    }
    public sealed class WalkwayEnd
    {
        // does the walkway arrive here
        public bool Reaches;
        public LayPt At;
        public WalkwayClass Cls;
        public string Word = "";
    }
}
