using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;


namespace LandscapeSuite.Annotation
{
    /* A footprint (a candidate POSITION of a candidate SIZE) is three
       keepout regions, all of which must be clear at once:
         Bubble   — the rectangle (or drawn quad) the tag text sits in.
         LeaderA→LeaderB  — the first leader segment.
         LeaderB→LandingB — the landing segment.
       Each leader segment is grown by CorridorHalf into a corridor, so the
       leader IS a keepout: nothing else may fall inside it. */
    public class Footprint
    {
        public double[] Bubble;           // tag clearance region
        public Point2d[] Quad;            // the bubble as drawn, if not void
        public Point2d[] TrueQuad;        // pre-clearance geometry for label-label checks
        public Point2d LeaderA;
        public Point2d LeaderB;
        public Point2d LandingB;
        public double CorridorHalf;       // half-width of the leader pocket

        /// <summary>
        /// Bubble is read as {xmin, ymin, xmax, ymax}. All three keepouts are padded by
        /// CorridorHalf, so a leader end at the bubble edge still extends the bounds by the
        /// corridor width.
        /// </summary>
        public double[] Bounds()
        {
            // Axis bounds for the ClashIndex cells — corridor ends included,
            // so the cell query sees the same region the real test does.
            double xmin = Math.Min(Bubble[0], Math.Min(LeaderA.X, Math.Min(LeaderB.X, LandingB.X)));
            double ymin = Math.Min(Bubble[1], Math.Min(LeaderA.Y, Math.Min(LeaderB.Y, LandingB.Y)));
            double xmax = Math.Max(Bubble[2], Math.Max(LeaderA.X, Math.Max(LeaderB.X, LandingB.X)));
            double ymax = Math.Max(Bubble[3], Math.Max(LeaderA.Y, Math.Max(LeaderB.Y, LandingB.Y)));
            // Padding every side by CorridorHalf also widens the bubble side by the corridor. The
            // bounds may be larger than the real footprint, but never smaller, so the cell query
            // cannot miss a clash.
            return new double[] { xmin - CorridorHalf, ymin - CorridorHalf, xmax + CorridorHalf, ymax + CorridorHalf };
        }

        // The bubble as a polygon — the drawn shape, or its rectangle when
        // the shape was void.
        public Point2d[] BubbleShape
        {
            // A Quad of any length other than four is treated as void and falls back to the Bubble
            // rectangle.
            get { return (Quad != null && Quad.Length == 4) ? Quad : Geo.RectAsQuad(Bubble); }
        }

        // THE NORMAL CLASH TEST:
        //   • the two bubbles must not overlap — SAT on the exact quads,
        //   • neither bubble may reach the other's leader corridors,
        //   • AND no leader corridor of one may cross a leader corridor of
        //     the other.
        public bool Hits(Footprint o)
        {
            if (o == null) return false;
            // The cheap axis-rectangle test runs first, and the exact quad test runs only when the
            // rectangles overlap. RectsHit uses strict inequalities, so bubbles that only touch
            // edge to edge do not clash.
            if (Geo.RectsHit(Bubble, o.Bubble) && Geo.QuadsHit(BubbleShape, o.BubbleShape)) return true;
            if (Geo.QuadsHit(Geo.SegAsQuad(LeaderA, LeaderB, CorridorHalf), o.BubbleShape)) return true;
            if (Geo.QuadsHit(Geo.SegAsQuad(LeaderB, LandingB, CorridorHalf), o.BubbleShape)) return true;
            if (Geo.QuadsHit(Geo.SegAsQuad(o.LeaderA, o.LeaderB, o.CorridorHalf), BubbleShape)) return true;
            if (Geo.QuadsHit(Geo.SegAsQuad(o.LeaderB, o.LandingB, o.CorridorHalf), BubbleShape)) return true;
            // Corridor-vs-corridor checks run last. All four pairings are needed because either
            // leg of one leader can cross either leg of the other.
            Point2d[] qa = Geo.SegAsQuad(LeaderA, LeaderB, CorridorHalf);
            Point2d[] qb = Geo.SegAsQuad(LeaderB, LandingB, CorridorHalf);
            Point2d[] qx = Geo.SegAsQuad(o.LeaderA, o.LeaderB, o.CorridorHalf);
            Point2d[] qy = Geo.SegAsQuad(o.LeaderB, o.LandingB, o.CorridorHalf);
            if (Geo.QuadsHit(qa, qx)) return true;
            if (Geo.QuadsHit(qa, qy)) return true;
            if (Geo.QuadsHit(qb, qx)) return true;
            if (Geo.QuadsHit(qb, qy)) return true;
            return false;
        }

        // Does this footprint reach into a real region (rect / poly)?
        public bool HitsRect(double[] r)
        {
            // A null region never blocks.
            if (r == null) return false;
            Point2d[] poly = Geo.RectAsQuad(r);
            if (Geo.QuadsHit(BubbleShape, poly)) return true;
            if (Geo.QuadsHit(Geo.SegAsQuad(LeaderA, LeaderB, CorridorHalf), poly)) return true;
            if (Geo.QuadsHit(Geo.SegAsQuad(LeaderB, LandingB, CorridorHalf), poly)) return true;
            return false;
        }

        public bool HitsPoly(Point2d[] poly)
        {
            // Fewer than three points is not an area, so such a polygon never blocks.
            if (poly == null || poly.Length < 3) return false;
            if (ShapeHitsPoly(BubbleShape, poly)) return true;
            if (ShapeHitsPoly(Geo.SegAsQuad(LeaderA, LeaderB, CorridorHalf), poly)) return true;
            if (ShapeHitsPoly(Geo.SegAsQuad(LeaderB, LandingB, CorridorHalf), poly)) return true;
            return false;
        }

        // Exact convex shape against a possibly concave ring.
        private static bool ShapeHitsPoly(Point2d[] q, Point2d[] poly)
        {
            if (q == null || !Geo.QuadsHit(q, poly)) return false;
            foreach (Point2d p in q) if (Geo.PtInPoly(p, poly)) return true;
            foreach (Point2d p in poly) if (Geo.PtInPoly(p, q)) return true;
            for (int i = 0; i < q.Length; i++)
                for (int j = 0; j < poly.Length; j++)
                    if (Geo.SegsCross(q[i], q[(i + 1) % q.Length], poly[j], poly[(j + 1) % poly.Length]))
                        return true;
            return false;
        }

        public bool BubbleHitsPoly(Point2d[] poly)
        {
            if (poly == null || poly.Length < 3) return false;
            return ShapeHitsPoly(BubbleShape, poly);
        }

        // Does this footprint reach into a pocket segment?
        public bool HitsSegment(Point2d a, Point2d b, double half)
        {
            // The foreign segment is grown by its own half-width. The footprint's corridors keep
            // their own CorridorHalf, so the two widths add up.
            Point2d[] seg = Geo.SegAsQuad(a, b, half);
            if (Geo.QuadsHit(BubbleShape, seg)) return true;
            if (Geo.QuadsHit(Geo.SegAsQuad(LeaderA, LeaderB, CorridorHalf), seg)) return true;
            if (Geo.QuadsHit(Geo.SegAsQuad(LeaderB, LandingB, CorridorHalf), seg)) return true;
            return false;
        }
    }

    /* Gridded spatial index over placed geometry. Every cell a rectangle
       touches lists it; a query looks only at its own cells, so only the
       entities nearby are tested. */
    public class ClashIndex
    {
        private readonly double _cell;
        private readonly Dictionary<long, List<Item>> _cells = new Dictionary<long, List<Item>>();
        private readonly List<Item> _all = new List<Item>();

        public ClashIndex(double typicalTagWidth)
        {
            // The setting defaults to 2.0 and is limited to the range 0.1–100. With a tag width of
            // 3 and the default factor, each cell is 6 drawing units wide.
            double f = AnnoSettings.Num("anno.ClashCellFactor", 2.0, 0.1, 100.0);
            // The 1e-6 floor keeps the cell size positive, so the division in Keys never divides
            // by zero or flips sign.
            _cell = Math.Max(typicalTagWidth * f, 1e-6);
        }

        public int Count { get { return _all.Count; } }

        public void AddRect(double[] r, string tag, string owner = null)
        {
            if (r == null) return;
            // A plain rectangle uses the same array for its test region and for cell registration.
            Add(new Item { Rect = r, Bounds = r, Tag = tag, Owner = owner });
        }

        /* THE CLASH-TEST RULER — one function, called everywhere:
             • segment items : the candidate against the segment corridor
             • footprint items : the full footprint-vs-footprint test
             • polygons and rectangles : bubble and leader corridors */
        private static bool Test(Footprint cand, Item it)
        {
            // The item kinds are checked in a fixed order. An item flagged IsSeg is always tested
            // as a corridor, whatever else it holds.
            if (it.IsSeg) return HitsSeg(cand, it);     // the dimensioned anchor
            if (it.Foot != null) return cand.Hits(it.Foot);
            if (it.Poly != null) return cand.HitsPoly(it.Poly);
            return cand.HitsRect(it.Rect);
        }

        // Exempt owners only block when the candidate's bubble overlaps one
        // of their polygons; everything else of theirs is forgiven.
        private static bool TestExempt(Footprint cand, Item it)
        {
            // An exempt item with no polygon never blocks. Rectangles, segments and footprints of
            // an exempt owner are always forgiven.
            return it.Poly != null && cand.BubbleHitsPoly(it.Poly);
        }

        /* Plats and parcels are real fills the footprint must respect. Pass
           the exterior ring. */
        public void AddPoly(Point2d[] poly, string tag, string owner = null)
        {
            if (poly == null || poly.Length < 3) return;
            // The axis bounds of the ring are used only to choose cells. The exact test runs on
            // the polygon itself.
            double xmin = double.MaxValue, ymin = double.MaxValue, xmax = double.MinValue, ymax = double.MinValue;
            foreach (Point2d p in poly)
            {
                if (p.X < xmin) xmin = p.X; if (p.X > xmax) xmax = p.X;
                if (p.Y < ymin) ymin = p.Y; if (p.Y > ymax) ymax = p.Y;
            }
            Add(new Item
            {
                Poly = poly,
                Bounds = new double[] { xmin, ymin, xmax, ymax },
                Tag = tag,
                Owner = owner
            });
        }

        public void AddFootprint(Footprint f, string tag, string owner = null)
        {
            if (f == null) return;
            Add(new Item
            {
                Foot = f,
                Bounds = f.Bounds(),
                Tag = tag,
                Owner = owner
            });
        }

        /* The DIMENSIONED GEOMETRY — a line from A to B grown to a corridor.
           It is tested as an exact oriented corridor; the axis rectangle
           around it serves only for cell registration. */
        public void AddSegment(Point2d a, Point2d b, double half, string tag, string owner = null)
        {
            // The corridor's axis box is widened by half on every side, so a diagonal corridor's
            // corners stay inside the cells it is listed under.
            double[] b2 = new double[] {
                Math.Min(a.X, b.X) - half, Math.Min(a.Y, b.Y) - half,
                Math.Max(a.X, b.X) + half, Math.Max(a.Y, b.Y) + half };
            Add(new Item
            {
                IsSeg = true, SegA = a, SegB = b, SegHalf = half,
                Bounds = b2, Tag = tag, Owner = owner
            });
        }

        private static bool HitsSeg(Footprint cand, Item it)
        {
            return cand.HitsSegment(it.SegA, it.SegB, it.SegHalf);
        }

        // Tombstones every live item with this tag; returns how many.
        public int Remove(string tag)
        {
            // Removal only sets a flag. The item stays in _all and in every cell list, so Count
            // still includes it, and each query skips it.
            int removed = 0;
            foreach (Item it in _all)
            {
                if (it.Dead || it.Tag != tag) continue;
                it.Dead = true;
                removed++;
            }
            return removed;
        }

        private void Add(Item it)
        {
            _all.Add(it);
            // One item is listed in every cell it spans. Queries therefore rely on a seen-set to
            // test it only once.
            foreach (long k in Keys(it.Bounds))
            {
                List<Item> list;
                if (!_cells.TryGetValue(k, out list))
                {
                    list = new List<Item>();
                    _cells[k] = list;
                }
                list.Add(it);
            }
        }

        /* Is the footprint clear of every live item? exemptOwner: items of
           this owner are forgiven except where the bubble overlaps their
           polygon. exemptSet: the same, for every owner in the set. */
        public bool IsClear(Footprint cand, out string blocker, string exemptOwner = null)
        {
            return IsClear(cand, out blocker, exemptOwner, null);
        }

        public bool IsClear(Footprint cand, out string blocker,
                            string exemptOwner, HashSet<string> exemptSet)
        {
            blocker = null;
            if (cand == null) return false;
            double[] qb = cand.Bounds();
            // An item listed in several cells reaches the loop several times. The seen-set makes
            // sure it is tested, and named, only once.
            HashSet<Item> seen = new HashSet<Item>();
            foreach (long k in QueryKeys(qb))
            {
                List<Item> list;
                if (!_cells.TryGetValue(k, out list)) continue;
                foreach (Item it in list)
                {
                    // The seen check comes before the Dead check, so a dead item is also skipped
                    // on every later cell.
                    if (!seen.Add(it)) continue;        // tested once
                    if (it.Dead) continue;
                    // An owner matching exemptOwner, or any owner in exemptSet, is forgiven. A
                    // null owner is never in the set.
                    bool forgive = (exemptOwner != null && it.Owner == exemptOwner)
                                || (exemptSet != null && it.Owner != null
                                    && exemptSet.Contains(it.Owner));
                    // The bounds prefilter uses the padded candidate bounds, so the exact test
                    // runs only on items whose cells really overlap.
                    if (!Geo.RectsHit(qb, it.Bounds)) continue;
                    if (forgive ? TestExempt(cand, it) : Test(cand, it))
                    {
                        // An untagged item is reported as "?" so the caller always gets a non-null
                        // blocker on failure.
                        blocker = it.Tag ?? "?";
                        return false;
                    }
                }
            }
            return true;
        }

        /* Every clash, counted. IsClear stops at the first hit — enough to
           reject a candidate. It says nothing about how far the candidate is
           from clear, so no two failures ever look different and there is
           nothing to negotiate with. */
        public int CountHits(Footprint cand, string exemptOwner, HashSet<string> exemptSet)
        {
            // A null candidate counts as blocked by everything, so it always ranks worst against a
            // real position.
            if (cand == null) return int.MaxValue;
            int n = 0;
            double[] qb = cand.Bounds();
            HashSet<Item> seen = new HashSet<Item>();
            foreach (long k in QueryKeys(qb))
            {
                List<Item> list;
                if (!_cells.TryGetValue(k, out list)) continue;
                foreach (Item it in list)
                {
                    if (!seen.Add(it)) continue;
                    if (it.Dead) continue;
                    bool forgive = (exemptOwner != null && it.Owner == exemptOwner)
                                || (exemptSet != null && it.Owner != null
                                    && exemptSet.Contains(it.Owner));
                    // Every live blocker adds one, using the same forgiveness rules as IsClear. A
                    // count of zero therefore means IsClear would return true.
                    if (Geo.RectsHit(qb, it.Bounds)
                        && (forgive ? TestExempt(cand, it) : Test(cand, it))) n++;
                }
            }
            return n;
        }

        // WHAT a candidate hits — tags, not just a count. This is what makes
        // a failure report readable.
        public List<string> BlockersOf(Footprint cand, string exemptOwner, HashSet<string> exemptSet)
        {
            List<string> names = new List<string>();
            if (cand == null) return names;
            double[] qb = cand.Bounds();
            HashSet<Item> seen = new HashSet<Item>();
            foreach (long k in QueryKeys(qb))
            {
                List<Item> list;
                if (!_cells.TryGetValue(k, out list)) continue;
                foreach (Item it in list)
                {
                    if (!seen.Add(it)) continue;
                    if (it.Dead) continue;
                    bool forgive = (exemptOwner != null && it.Owner == exemptOwner)
                                || (exemptSet != null && it.Owner != null
                                    && exemptSet.Contains(it.Owner));
                    if (!Geo.RectsHit(qb, it.Bounds)) continue;
                    if (forgive ? TestExempt(cand, it) : Test(cand, it))
                    {
                        string nm = it.Tag ?? "?";
                        // Several items can share one tag. Each name is listed once, in the order
                        // it is first found.
                        if (!names.Contains(nm)) names.Add(nm);
                    }
                }
            }
            return names;
        }

        // Human form for the failure report and the scoreboard.
        public string HitNames(Footprint cand, string exemptOwner, HashSet<string> exemptSet,
                               int max = 6)
        {
            if (cand == null) return "(no position)";
            List<string> names = BlockersOf(cand, exemptOwner, exemptSet);
            if (names.Count == 0) return "NOTHING — it is clear at this position";
            // With eight names and max 6, the first six are shown, followed by " · +2 more".
            List<string> shown = names.Count <= max ? names : names.GetRange(0, max);
            return string.Join(" · ", shown.ToArray())
                + (names.Count > max ? " · +" + (names.Count - max) + " more" : "");
        }

        // How many of a label's candidate positions are clear of everything
        // the index knows.
        public int SurvivorCount(IEnumerable<Footprint> cands, string exemptOwner = null)
        {
            // Each candidate is checked with IsClear alone, so exemptSet plays no part in this
            // count.
            int n = 0; string b;
            foreach (Footprint f in cands)
                if (IsClear(f, out b, exemptOwner)) n++;
            return n;
        }

        /* The cells a rectangle spans. A rect that spans too many cells to
           enumerate registers under a single mass key instead, and every
           query also scans the mass key. */
        private IEnumerable<long> Keys(double[] b)
        {
            // Floor rather than truncation keeps negative coordinates in the right cell. With a
            // cell of 6, x = -1 falls in cell -1, not cell 0.
            int x0 = (int)Math.Floor(b[0] / _cell), x1 = (int)Math.Floor(b[2] / _cell);
            int y0 = (int)Math.Floor(b[1] / _cell), y1 = (int)Math.Floor(b[3] / _cell);
            // The product is taken in long so a very wide rectangle cannot overflow int before the
            // comparison. 64 by 64 cells is the largest span still enumerated.
            if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 4096)
            { yield return long.MinValue; yield break; }     // huge rect → mass list
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    yield return ((long)x << 32) ^ (uint)y;
        }

        private IEnumerable<long> QueryKeys(double[] b)
        {
            // A huge query enumerates too many cells — scan every cell,
            // including the mass key, instead.
            var own = Keys(b);
            // Only the first key is looked at. A mass key there means the query rectangle itself
            // is too big to enumerate.
            var it = own.GetEnumerator();
            if (it.MoveNext() && it.Current == long.MinValue)
                return new List<long>(_cells.Keys);            // all cells
            // Every normal query also scans the mass key, so huge items registered only there are
            // still found.
            var list = new List<long> { long.MinValue };
            list.AddRange(own);
            return list;
        }

        private class Item
        {
            public double[] Rect;          // axis bounds — the bubble
            public Point2d[] Poly;         // a real polygon (parcel) if set
            public Footprint Foot;         // a whole footprint if set
            public bool IsSeg;             // the dimensioned anchor corridor
            public Point2d SegA, SegB;
            public double SegHalf;
            public double[] Bounds;        // for cell registration
            public string Tag;             // what hit it, for the scoreboard
            public string Owner;           // owner, for exemptions
            public bool Dead;
        }
    }

    /* Geometric tests. Rectangles and the SEGMENT-CORRIDORS the leader
       pockets are. Segment-vs-segment via orientation; a segment hits a
       rectangle if an endpoint is inside it or it crosses any of its edges. */
    public static class Geo
    {
        public static bool RectsHit(double[] a, double[] b)
        {
            // Rectangles are {xmin, ymin, xmax, ymax}. Edges that only touch do not count as a
            // hit.
            return a[0] < b[2] && a[2] > b[0] && a[1] < b[3] && a[3] > b[1];
        }

        public static bool PtInRect(Point2d p, double[] r)
        {
            // The boundary is inclusive, unlike RectsHit.
            return p.X >= r[0] && p.X <= r[2] && p.Y >= r[1] && p.Y <= r[3];
        }

        // Does segment AB pass through (or touch) rectangle r grown by half?
        public static bool SegHitsRect(Point2d a, Point2d b, double[] r, double half)
        {
            double[] g = new double[] { r[0] - half, r[1] - half, r[2] + half, r[3] + half };
            // Either endpoint inside the grown rectangle is a hit, even with no edge crossing.
            if (PtInRect(a, g) || PtInRect(b, g)) return true;
            // test the four grown-rect edges for a proper crossing.
            Point2d p0 = new Point2d(g[0], g[1]), p1 = new Point2d(g[2], g[1]);
            Point2d p2 = new Point2d(g[2], g[3]), p3 = new Point2d(g[0], g[3]);
            // A segment lying entirely inside is caught by the endpoint test above, because
            // SegsCross counts only proper crossings.
            return SegsCross(a, b, p0, p1) || SegsCross(a, b, p1, p2)
                || SegsCross(a, b, p2, p3) || SegsCross(a, b, p3, p0);
        }

        // Exact segment-vs-axis-ellipse contact. Endpoint containment alone
        // is not enough: both ends can be outside the ellipse while the
        // segment between them still crosses through it.
        public static bool SegHitsEllipse(Point2d a, Point2d b, double[] r)
        {
            if (r == null || r.Length < 4) return false;
            double cx = (r[0] + r[2]) * 0.5;
            double cy = (r[1] + r[3]) * 0.5;
            // The 1e-9 floor keeps a zero-height or zero-width rectangle from dividing by zero.
            double ax = Math.Max((r[2] - r[0]) * 0.5, 1e-9);
            double ay = Math.Max((r[3] - r[1]) * 0.5, 1e-9);
            // Scaling by the semi-axes turns the ellipse into the unit circle. The test then asks
            // whether the closest point of the segment lies within radius 1.
            double ux = (a.X - cx) / ax, uy = (a.Y - cy) / ay;
            double vx = (b.X - cx) / ax, vy = (b.Y - cy) / ay;
            double dx = vx - ux, dy = vy - uy;
            double len2 = dx * dx + dy * dy;
            // t is the projection of the circle centre onto the line. A segment of near-zero
            // length falls back to its start point.
            double t = len2 <= 1e-18 ? 0.0 : -(ux * dx + uy * dy) / len2;
            // Clamping keeps the closest point on the segment itself rather than on the infinite
            // line. With u = (2, 0) and v = (3, 0), t becomes 0, the distance is 2, and there is
            // no hit.
            if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
            double px = ux + dx * t, py = uy + dy * t;
            return px * px + py * py <= 1.0;
        }

        public static Point2d[] RectAsQuad(double[] r)
        {
            if (r == null || r.Length < 4) return null;
            return new Point2d[] {
                new Point2d(r[0], r[1]), new Point2d(r[2], r[1]),
                new Point2d(r[2], r[3]), new Point2d(r[0], r[3]) };
        }

        public static bool PtInPoly(Point2d p, Point2d[] poly)
        {
            if (poly == null || poly.Length < 3) return false;
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // The crossing check requires the edge's two Y values to differ, so the division
                // below never divides by zero.
                if (((poly[i].Y > p.Y) != (poly[j].Y > p.Y)) &&
                    (p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X))
                    inside = !inside;
            }
            return inside;
        }

        public static bool QuadsHit(Point2d[] a, Point2d[] b)
        {
            if (a == null || b == null) return false;
            // The test needs no separating axis from either polygon's edges. It is valid only for
            // convex shapes, which every quad and corridor built here is.
            return !SeparatedOn(a, a, b) && !SeparatedOn(b, a, b);
        }

        // The axes come only from `axesFrom`'s own edge normals; the
        // projections cover `a` and `b`. QuadsHit calls this once with each
        // polygon's edges, which together give the full separating-axis test.
        private static bool SeparatedOn(Point2d[] axesFrom, Point2d[] a, Point2d[] b)
        {
            int n = axesFrom.Length;
            for (int i = 0; i < n; i++)
            {
                Point2d p1 = axesFrom[i];
                Point2d p2 = axesFrom[(i + 1) % n];
                double ax = -(p2.Y - p1.Y); double ay = p2.X - p1.X;
                double len = Math.Sqrt(ax * ax + ay * ay);
                // A repeated vertex gives a zero-length edge, which is skipped rather than
                // normalised.
                if (len < 1e-12) continue;
                ax /= len; ay /= len;
                double amin, amax, bmin, bmax;
                Project(a, ax, ay, out amin, out amax);
                Project(b, ax, ay, out bmin, out bmax);
                // The comparisons are strict, so shapes that only touch count as a hit. RectsHit
                // treats touching the other way.
                if (amax < bmin || bmax < amin) return true;
            }
            return false;
        }

        private static void Project(Point2d[] poly, double ax, double ay,
                                    out double lo, out double hi)
        {
            // These start values mean any point replaces them. An empty polygon leaves lo above
            // hi.
            lo = double.MaxValue; hi = double.MinValue;
            foreach (Point2d q in poly)
            {
                double d = q.X * ax + q.Y * ay;
                if (d < lo) lo = d;
                if (d > hi) hi = d;
            }
        }

        // A segment grown to a corridor, as a convex quad.
        public static Point2d[] SegAsQuad(Point2d a, Point2d b, double half)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length segment takes the x-axis as its direction. Its corridor is then a flat
            // quad of height 2·half with zero length.
            if (len < 1e-12) { dx = 1; dy = 0; len = 1; }
            // (nx, ny) is the unit normal scaled to half, so the corridor is 2·half wide and never
            // extends past the segment's ends.
            double nx = -dy / len * half, ny = dx / len * half;
            return new Point2d[] {
                new Point2d(a.X + nx, a.Y + ny), new Point2d(b.X + nx, b.Y + ny),
                new Point2d(b.X - nx, b.Y - ny), new Point2d(a.X - nx, a.Y - ny) };
        }

        // Proper intersection of segments p1p2 and q1q2.
        public static bool SegsCross(Point2d p1, Point2d p2, Point2d q1, Point2d q2)
        {
            double d1 = Cross(q2 - q1, p1 - q1);
            double d2 = Cross(q2 - q1, p2 - q1);
            double d3 = Cross(p2 - p1, q1 - p1);
            double d4 = Cross(p2 - p1, q2 - p1);
            // Each segment's ends must lie strictly on opposite sides of the other. Touching or
            // collinear overlap is not counted.
            return ((d1 > 0) != (d2 > 0)) && ((d3 > 0) != (d4 > 0));
        }

        private static double Cross(Vector2d a, Vector2d b)
        {
            return a.X * b.Y - a.Y * b.X;
        }
    }
}
