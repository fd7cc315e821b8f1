using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// Clipper2 facade for the car-park surface. Inputs/outputs are <see cref="LayPt"/> in mm;
    /// internally uses Clipper2's <c>PathD</c>. Everything returns areas with holes already assigned.
    /// </summary>
    public static class CarParkClip
    {
        /// <summary>
        /// Clipper2 precision is decimal places, so coordinates are rounded to 0.001 mm.
        /// </summary>
        private const int Prec = 3; // mm

        public static PathD Path(IList<LayPt> q)
        {
            var p = new PathD(q.Count);
            foreach (var c in q) p.Add(new PointD(c.X, c.Y));
            return p;
        }
        public static List<LayPt> Pts(PathD p)
        {
            var r = new List<LayPt>(p.Count);
            foreach (var c in p) r.Add(new LayPt(c.x, c.y));
            return r;
        }
        static PathsD Paths(IEnumerable<IList<LayPt>> qs)
        {
            var r = new PathsD();
            // Null rings and rings of fewer than three points are skipped, so an empty or
            // all-degenerate input gives an empty set.
            if (qs != null) foreach (var q in qs) if (q != null && q.Count >= 3) r.Add(Path(q));
            return r;
        }

        // Outer ring CCW / hole ring CW.
        static List<LayPt> Ccw(List<LayPt> p) { if (CarParkGeom.SignedArea(p) < 0) p.Reverse(); return p; }
        static List<LayPt> Cw(List<LayPt> p) { if (CarParkGeom.SignedArea(p) > 0) p.Reverse(); return p; }

        /// <summary>
        /// Areas are sorted by outer-ring area, largest first, so index 0 is the main paved area.
        /// </summary>
        static List<CarParkArea> Areas(PolyTreeD tree)
        {
            var r = new List<CarParkArea>();
            Outers(tree, r);
            r.Sort((a, b) => CarParkGeom.Area(b.Outer).CompareTo(CarParkGeom.Area(a.Outer)));
            return r;
        }

        /// <summary>
        /// Children of a hole are islands inside it. The recursion turns each one into an area of
        /// its own rather than a hole of this one.
        /// </summary>
        static void Outers(PolyPathBase node, List<CarParkArea> o)
        {
            foreach (var child in node)
            {
                var pd = (PolyPathD)child;
                // The tree's orientation is not relied on; the ring is forced CCW here and holes
                // are forced CW.
                var ca = new CarParkArea { Outer = Ccw(Pts(pd.Polygon)) };
                foreach (PolyPathD ch in pd)
                {
                    if (ch.Polygon != null && ch.Polygon.Count >= 3) ca.Holes.Add(Cw(Pts(ch.Polygon)));
                    Outers(ch, o);
                }

                // Self-touching outer ring = several real areas joined at a point; split them.
                var parts = SplitTouching(ca.Outer);
                if (parts.Count > 1)
                {
                    var big = parts.Where(x => CarParkGeom.SignedArea(x) > 0)
                                   .OrderByDescending(x => CarParkGeom.Area(x))
                                   .ToList();
                    if (big.Count > 0)
                    {
                        ca.Outer = big[0];
                        // CCW pieces other than the largest become separate areas below, not
                        // holes.
                        foreach (var x in parts) if (CarParkGeom.SignedArea(x) < 0) ca.Holes.Add(x); // only CW rings are holes
                        for (int i = 1; i < big.Count; i++) o.Add(new CarParkArea { Outer = big[i] });
                    }
                }
                if (ca.Outer.Count >= 3) o.Add(ca);
            }
        }

        /// <summary>Split a ring wherever a vertex repeats (within 1 mm). Loops of negligible area are
        /// dropped; the caller sorts the pieces by sign.</summary>
        public static List<List<LayPt>> SplitTouching(List<LayPt> p)
        {
            var r = new List<List<LayPt>>();
            var cur = new List<LayPt>();
            foreach (var q in p)
            {
                int ix = -1;
                // The search runs backwards over the vertices still open, so the innermost loop
                // closes first. For A,B,C,B,D the second B matches index 1, giving the part B,C
                // and leaving A,B then D.
                for (int j = cur.Count - 1; j >= 0; j--) if (CarParkGeom.Dist(cur[j], q) < 1.0) { ix = j; break; }
                if (ix >= 0)
                {
                    // The part runs from the first visit of the repeated vertex to the vertex just
                    // before its return.
                    var part = cur.GetRange(ix, cur.Count - ix);
                    cur.RemoveRange(ix + 1, cur.Count - ix - 1); // the loop begins and ends on this vertex
                    // A part of two points or 1 mm² or less is a spike, not a lobe, and is
                    // discarded.
                    if (part.Count >= 3 && CarParkGeom.Area(part) > 1.0) r.Add(part);
                }
                else cur.Add(q);
            }
            // What is left after all loops are cut out is the remaining ring; fewer than three
            // points gives nothing.
            if (cur.Count >= 3) r.Add(cur);
            return r;
        }

        static List<CarParkArea> Op(ClipType ct, PathsD subj, PathsD clip)
        {
            var tree = new PolyTreeD();
            Clipper.BooleanOp(ct, subj, clip, tree, FillRule.NonZero, Prec);
            return Areas(tree);
        }

        public static List<CarParkArea> Union(IEnumerable<IList<LayPt>> polys, double tol = 0)
        {
            var s = Paths(polys);
            if (s.Count == 0) return new List<CarParkArea>();
            // Growing then shrinking by tol closes gaps and slivers narrower than about 2 × tol
            // between neighbouring outlines.
            if (tol > 0)
            {
                // Dissolve fuzzy overlaps: inflate then deflate by the tolerance.
                s = Clipper.InflatePaths(s, +tol, JoinType.Miter, EndType.Polygon, 50, Prec, 0);
                s = Clipper.InflatePaths(s, -tol, JoinType.Miter, EndType.Polygon, 50, Prec, 0);
            }
            return Op(ClipType.Union, s, null);
        }
        public static List<CarParkArea> Difference(IEnumerable<IList<LayPt>> subj, IEnumerable<IList<LayPt>> clips)
        {
            return Op(ClipType.Difference, Paths(subj), Paths(clips));
        }
        public static List<CarParkArea> Intersect(IEnumerable<IList<LayPt>> subj, IEnumerable<IList<LayPt>> clips)
        {
            return Op(ClipType.Intersection, Paths(subj), Paths(clips));
        }

        /// <summary>Inflate (+) / deflate (−) by <paramref name="delta"/> mm, with round or miter
        /// corners.</summary>
        public static List<CarParkArea> Offset(IList<LayPt> poly, double delta, bool round = true, double arcTolMm = 0.02)
        {
            var p = Paths(new[] { poly });
            if (p.Count == 0) return new List<CarParkArea>();
            // Offsetting can make a ring overlap itself; the union that follows resolves this into
            // clean areas with holes.
            var r = Clipper.InflatePaths(p, delta, round ? JoinType.Round : JoinType.Miter, EndType.Polygon, 50, Prec, arcTolMm);
            return Op(ClipType.Union, r, null);
        }

        /// <summary>Morphological opening (erode then dilate by <paramref name="d"/>) with miter joins.
        /// The result is clipped to the union of the input, so the opening can never exceed it.</summary>
        public static List<CarParkArea> Open(IEnumerable<IList<LayPt>> polys, double d)
        {
            return Open(polys, d, 50);
        }

        public static List<CarParkArea> Open(IEnumerable<IList<LayPt>> polys, double d, double miterLimit)
        {
            var sub = Paths(polys);
            if (sub.Count == 0) return new List<CarParkArea>();
            // The unioned input is kept as the clip for the last step. Miter corners grown back
            // can stick out past the original, and the intersection trims them.
            var sub2 = Clipper.Union(sub, null, FillRule.NonZero, Prec);
            sub = sub2;
            sub = Clipper.InflatePaths(sub, -d, JoinType.Miter, EndType.Polygon, miterLimit, Prec, 0);
            sub = Clipper.InflatePaths(sub, +d, JoinType.Miter, EndType.Polygon, miterLimit, Prec, 0);
            return Op(ClipType.Intersection, sub, sub2);
        }

        /// <summary>Morphological opening with ROUND joins (a ball of radius <paramref name="d"/>),
        /// clipped to the union of the input.</summary>
        public static List<CarParkArea> OpenRound(IEnumerable<IList<LayPt>> polys, double d, double arcTolMm = 0.5)
        {
            var subj = Paths(polys);
            if (subj.Count == 0) return new List<CarParkArea>();
            var cc = Clipper.Union(subj, null, FillRule.NonZero, Prec);
            var er = Clipper.InflatePaths(cc, -d, JoinType.Round, EndType.Polygon, 50, Prec, arcTolMm);
            // Everything narrower than 2 × d vanished in the erosion, so the opening is empty.
            if (er.Count == 0) return new List<CarParkArea>();
            var sub = Clipper.InflatePaths(er, +d, JoinType.Round, EndType.Polygon, 50, Prec, arcTolMm);
            return Op(ClipType.Intersection, sub, cc);
        }

        /// <summary>Split a self-touching outer ring into its lobes: shrink by 1 mm so the necks part,
        /// grow each piece back by 0.9 mm and clip it to the outline. Pieces of 0.01 m² or less are
        /// dropped; the rest are cleaned and returned largest first. A ring that does not touch itself
        /// comes back as its single lobe.</summary>
        public static List<List<LayPt>> Lobes(IList<LayPt> outer)
        {
            var r = new List<List<LayPt>>();
            if (outer == null || outer.Count < 3) return r;
            // A ring that does not touch itself within 1 mm needs no split and is returned as a
            // copy.
            if (!CarParkGeom.SelfTouches(outer, 1.0)) { r.Add(new List<LayPt>(outer)); return r; }

            var src = Paths(new[] { outer });
            // Shrinking by 1 mm parts lobes joined at a point or a neck under 2 mm wide.
            var neck = Clipper.InflatePaths(src, -1.0, JoinType.Miter, EndType.Polygon, 50, Prec, 0);
            var lobesPer = Op(ClipType.Union, neck, null);
            foreach (var lob in lobesPer)
            {
                // Growing by 0.9 mm, less than the 1 mm shrink, keeps the neck parted. The clip to
                // the source restores the true outline.
                var cut = Clipper.InflatePaths(Paths(new[] { lob.Outer }), 0.9, JoinType.Miter, EndType.Polygon, 50, Prec, 0);
                foreach (var hd in Op(ClipType.Intersection, cut, src))
                {
                    // 10000 mm² is 0.01 m².
                    if (CarParkGeom.Area(hd.Outer) <= 10000) continue;
                    r.Add(CarParkGeom.Clean(hd.Outer, 0.5));
                }
            }
            r.Sort((x, y) => CarParkGeom.Area(y).CompareTo(CarParkGeom.Area(x)));
            return r;
        }

        /// <summary>Union the existing paving with the laid outlines and subtract the fresh drawing.
        /// <para>Resulting areas below 0.5 m² are dropped.</para></summary>
        public static List<CarParkArea> Follow(List<CarParkArea> paving, IEnumerable<IList<LayPt>> laid,
                                               IEnumerable<IList<LayPt>> drawn)
        {
            // Nothing to go at leaves the paving untouched.
            if (paving == null || paving.Count == 0) return paving;

            var facts = new PathsD();
            foreach (var a in paving)
            {
                // Copies are reoriented so the caller's rings are left unchanged. With NonZero, a
                // CW hole cancels the CCW outer around it.
                facts.Add(Path(Ccw(new List<LayPt>(a.Outer))));
                foreach (var h in a.Holes) facts.Add(Path(Cw(new List<LayPt>(h))));
            }
            // laid must not be null; null or degenerate rings inside it are skipped.
            foreach (var p in laid)
                if (p != null && p.Count >= 3) facts.Add(Path(Ccw(new List<LayPt>(p))));

            var union = Clipper.Union(facts, null, FillRule.NonZero, Prec);
            var kept = Op(ClipType.Difference, union, Paths(drawn));
            // 500000 mm² is 0.5 m². Only the outer ring is measured, not the net area.
            kept.RemoveAll(a => CarParkGeom.Area(a.Outer) < 500000);
            return kept;
        }

        /// <summary>Net area: outer ring minus its holes.</summary>
        public static double Area(CarParkArea a)
        {
            double s = CarParkGeom.Area(a.Outer);
            foreach (var h in a.Holes) s -= CarParkGeom.Area(h);
            return s;
        }
    }
}
