using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.Core.Lay
{
    /// <summary>
    /// Shapes drawn over laying fields: cut to the fields, snapped to the tile grid
    /// where they fit it, and counted.
    /// </summary>
    public static class LayShapes
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private const int Prec = 2;

        /// <summary>
        /// The part of a pitch kept at the end of a side of the given size laid from the
        /// given offset; a whole pitch when the side ends on a joint.
        /// </summary>
        public static double Kept(double size, double pitch, double offset)
        {
            if (pitch <= 0) return 0;
            // The double modulo keeps d in [0, pitch) even when size/2 - offset is negative. For
            // example, size 1000, pitch 300, offset 0 gives d = 200, so 200 is kept at each end.
            double d = ((size / 2 - offset) % pitch + pitch) % pitch;
            // When d is within 1e-6 of zero or of the pitch, the side ends on a joint, and a whole
            // tile is kept rather than a sliver of almost nothing.
            if (d < 1e-6 || pitch - d < 1e-6) return pitch;
            return d;
        }

        /// <summary>
        /// The larger end piece over the two offsets (a joint or a tile centre on the
        /// middle of the side), and whether the tile centre keeps the larger one.
        /// </summary>
        public static bool OnCentre(double size, double pitch, out double kept)
        {
            double a = Kept(size, pitch, 0);
            // Offset pitch/2 puts a tile centre on the middle of the side, while offset 0 puts a
            // joint there.
            double b = Kept(size, pitch, pitch / 2);
            kept = Math.Max(a, b);
            // The tile centre wins only when it is strictly larger; on a tie the joint wins, by
            // the 1e-9 margin.
            return b > a + 1e-9;
        }

        /// <summary>Words explaining why nothing of a shape is there.</summary>
        public const string OutsideRefusal = "it is outside its field";

        /// <summary>The smallest area, in mm², that counts as an overlap.</summary>
        private const double TouchMm2 = 1;

        /// <summary>
        /// Cuts every shape to the fields. A shape is refused when it is not a closed
        /// shape, lies outside the fields, lies over a hole of a field, or lies over a
        /// shape cut before it.
        /// </summary>
        public static ShapePlan Cut(IList<ShapeArea> areas, IList<ShapeIn> shapes, LaySpec spec,
            LayPlace? place, bool count = true)
        {
            var plan = new ShapePlan();
            areas = areas ?? new List<ShapeArea>();
            shapes = shapes ?? new List<ShapeIn>();
            // Grid work (snapping, lifting whole cells, handing out partial tiles, counting) runs
            // only with a spec, a placement, a module that fits, and a spec not counted from area.
            bool fine = spec != null && place.HasValue && LayPattern.Module(spec).Fits
                && !LayCount.CountsFromArea(spec);
            var pl = place ?? new LayPlace(new LayPt(0, 0), 0);

            var fld = new List<Clipper2Lib.PathsD>();
            var fetch = new Clipper2Lib.PathsD();
            foreach (var a in areas)
            {
                var ar = Paths(a.Loops);
                // EvenOdd makes the inner loops of a field into holes, so the field's own area
                // excludes them.
                fld.Add(Clipper2Lib.Clipper.Union(ar, null, Clipper2Lib.FillRule.EvenOdd));
                var outer = Outer(a.Loops);
                if (outer != null) fetch.Add(Path(outer));
            }
            // S is every field's area taken together, and the cuts and counts below all clip
            // against it.
            var S = Clipper2Lib.Clipper.Union(Join(fld), null, Clipper2Lib.FillRule.NonZero);
            // dug is what lies inside each field's outer loop but outside its area, which is the
            // field's holes.
            var dug = Clipper2Lib.Clipper.Difference(Clipper2Lib.Clipper.Union(fetch, null, Clipper2Lib.FillRule.NonZero),
                S, Clipper2Lib.FillRule.NonZero);

            var cut = new List<Clipper2Lib.PathsD>();
            var W = new Clipper2Lib.PathsD();
            foreach (var s in shapes)
            {
                var sc = new ShapeCut { Id = s.Id ?? "", Name = s.Name ?? "", Fill = s.Fill };
                // The arcs ride along with the shape.
                if (s.Arcs != null) sc.Arcs.AddRange(s.Arcs.Select(a => new ShapeArc(a.C, a.R)));
                plan.Shapes.Add(sc);
                var loop = s.Loop != null ? s.Loop.ToList() : new List<LayPt>();
                // Fewer than three points, or under 1 mm² of area, is refused. An empty cut is
                // still added, so cut[i] stays aligned with plan.Shapes[i].
                if (loop.Count < 3 || Math.Abs(LayMath.Area(loop)) < TouchMm2)
                {
                    sc.Refused = "it is not a closed shape"; cut.Add(new Clipper2Lib.PathsD()); continue;
                }
                // a shape neither lifted whole nor kept as placed is moved onto the tile grid
                if (fine && !s.LiftWhole && !s.AsPlaced)
                {
                    loop = OnTheGrid(loop, spec, pl, sc);
                    // The arcs are moved by the same offset as the loop, so they still lie on its
                    // curved edges.
                    foreach (var a in sc.Arcs) a.C += sc.Moved;
                }
                var P = new Clipper2Lib.PathsD(); P.Add(Path(loop));
                var U = Clipper2Lib.Clipper.Union(P, null, Clipper2Lib.FillRule.NonZero);
                // A lifted-whole shape is grown to every full grid cell it touches, so no partial
                // tile is left around it.
                if (fine && s.LiftWhole) U = Clipper2Lib.Clipper.Union(U, Cells(U, spec, pl), Clipper2Lib.FillRule.NonZero);
                var C = Clipper2Lib.Clipper.Intersect(U, S, Clipper2Lib.FillRule.NonZero);
                // The shape is refused when less than 1 mm² of it lies inside the fields.
                if (AreaOf(C) < TouchMm2) { sc.Refused = OutsideRefusal; cut.Add(new Clipper2Lib.PathsD()); continue; }
                if (AreaOf(Clipper2Lib.Clipper.Intersect(U, dug, Clipper2Lib.FillRule.NonZero)) > TouchMm2)
                { sc.Refused = "it lies over a hole of the field"; cut.Add(new Clipper2Lib.PathsD()); continue; }
                // Only earlier shapes that were not refused are compared, so the first of two
                // overlapping shapes wins and the later one is refused.
                var covered = plan.Shapes.Take(plan.Shapes.Count - 1)
                    .Select((x, i) => new { x, i }).FirstOrDefault(p =>
                        p.x.Refused == null && AreaOf(Clipper2Lib.Clipper.Intersect(C, cut[p.i], Clipper2Lib.FillRule.NonZero)) > TouchMm2);
                if (covered != null)
                { sc.Refused = "it lies over " + (string.IsNullOrEmpty(covered.x.Name) ? "another shape" : covered.x.Name); cut.Add(new Clipper2Lib.PathsD()); continue; }
                cut.Add(C);
                // W gathers the accepted cuts, and it is used only to tell whether any shape was
                // accepted.
                W = Clipper2Lib.Clipper.Union(W, C, Clipper2Lib.FillRule.NonZero);
            }

            var final = cut.Select(c => new Clipper2Lib.PathsD(c)).ToList(); // the shape's own cut
            var judge = new List<Clipper2Lib.PathsD>();
            var lifted = new List<Clipper2Lib.PathsD>();
            var lift = new Clipper2Lib.PathsD();
            for (int i = 0; i < cut.Count; i++)
            {
                // a shape is judged together with its ring, cut to the fields
                var ring = i < shapes.Count && cut[i].Count > 0 ? shapes[i].Ring : null;
                Clipper2Lib.PathsD j;
                if (ring != null && ring.Count >= 3)
                {
                    var ad = cut[i];
                    var ship = new Clipper2Lib.PathsD(); ship.Add(Path(ring));
                    j = Clipper2Lib.Clipper.Union(ad, Clipper2Lib.Clipper.Intersect(ship, S, Clipper2Lib.FillRule.NonZero),
                        Clipper2Lib.FillRule.NonZero);
                }
                else j = cut[i];
                // lift is the union of every judged shape with its ring. Whatever of a tile lies
                // outside lift and inside the fields is what stays laid.
                judge.Add(j); lifted.Add(new Clipper2Lib.PathsD()); lift = Clipper2Lib.Clipper.Union(lift, j, Clipper2Lib.FillRule.NonZero);
            }
            if (fine && W.Count > 0)
            {
                // tiles the shapes only partly cover: a sliver left in the field counts as
                // lifted, and a narrow or small remainder goes to a single owning shape
                var m = LayPattern.Module(spec);
                // The search box is grown by two module lengths, so tiles straddling the edge of
                // lift are still enumerated.
                double reach = 2.0 * Math.Max(m.A, m.B);
                Bounds(lift, out double qx0, out double qy0, out double qx1, out double qy1);
                qx0 -= reach; qy0 -= reach; qx1 += reach; qy1 += reach;
                var box = new[] { new LayPt(qx0, qy0), new LayPt(qx1, qy0), new LayPt(qx1, qy1), new LayPt(qx0, qy1) };
                double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
                foreach (var p in box)
                {
                    var l = pl.ToLocal(p);
                    bx0 = Math.Min(bx0, l.X); by0 = Math.Min(by0, l.Y); bx1 = Math.Max(bx1, l.X); by1 = Math.Max(by1, l.Y);
                }
                double hh = spec.EffGap / 2;
                foreach (var t in LayCount.TilesEnum(spec, bx0, by0, bx1, by1, pl))
                {
                    LayMath.Bounds(t, out double ntx0, out double nty0, out double ntx1, out double nty1);
                    // Tiles whose bounds miss the grown world box are skipped before any clipping.
                    if (ntx1 < qx0 || ntx0 > qx1 || nty1 < qy0 || nty0 > qy1) continue;
                    var cp = new Clipper2Lib.PathsD(); cp.Add(Path(t));
                    double tarea = Math.Abs(LayMath.Area(t));
                    if (tarea <= 0) continue;
                    var who = new List<int>(); double given = 0;
                    for (int i = 0; i < cut.Count; i++)
                    {
                        if (cut[i].Count == 0) continue;
                        double wo = AreaOf(Clipper2Lib.Clipper.Intersect(cp, judge[i], Clipper2Lib.FillRule.NonZero));
                        // A shape takes part in a tile only if it covers more than a millionth of
                        // that tile.
                        if (wo > 1e-6 * tarea) { who.Add(i); given += wo; }
                    }
                    if (who.Count == 0) continue;
                    var insideO = Clipper2Lib.Clipper.Difference(Clipper2Lib.Clipper.Intersect(cp, S, Clipper2Lib.FillRule.NonZero), lift, Clipper2Lib.FillRule.NonZero);
                    double op = AreaOf(insideO) / tarea;
                    // Less than 0.4% of the tile stays laid, so the tile is lifted. It is credited
                    // once, to the shape covering most of it, and only if the tile lies almost
                    // wholly (over 99.6%) inside the fields.
                    if (op < 0.004)
                    {
                        int owner = who.OrderByDescending(i => AreaOf(Clipper2Lib.Clipper.Intersect(cp, judge[i], Clipper2Lib.FillRule.NonZero))).First();
                        if (AreaOf(Clipper2Lib.Clipper.Intersect(cp, S, Clipper2Lib.FillRule.NonZero)) / tarea > 0.996)
                            plan.Shapes[owner].Lifted++;
                        continue;
                    }
                    // More than 99.6% stays laid, so the tile is left alone.
                    if (op > 0.996) continue;
                    // A remainder at least a third of a tile wide and at least a ninth of its area
                    // is a workable cut piece, so it is kept.
                    if (Width(insideO, t, pl) >= 1.0 / 3 && op >= 1.0 / 9) continue;
                    // A narrow or small remainder is given to its shape only when exactly one
                    // shape touches the tile and that shape is not left empty. Otherwise the tile
                    // is listed as named on every shape touching it.
                    int lead = who.Count == 1 && plan.Shapes[who[0]].Fill != ShapeFill.LeftEmpty ? who[0] : -1;
                    if (lead < 0)
                    { foreach (var i in who) plan.Shapes[i].Named.Add(t); continue; }
                    // The whole grid cell, gap included, clipped to the fields, is added to the
                    // owner, so the lifted tile leaves no strip of joint.
                    var tp = new Clipper2Lib.PathsD(); tp.Add(Path(Cell(t, pl, hh)));
                    var inside = Clipper2Lib.Clipper.Intersect(tp, S, Clipper2Lib.FillRule.NonZero);
                    lifted[lead] = Clipper2Lib.Clipper.Union(lifted[lead], inside, Clipper2Lib.FillRule.NonZero);
                    plan.Shapes[lead].Given++;
                    plan.Shapes[lead].GivenMm2 += AreaOf(insideO);
                    plan.Shapes[lead].Lifted++;
                }
            }
            for (int i = 0; i < cut.Count; i++)
            {
                if (lifted[i].Count == 0) continue;
                var ring = i < shapes.Count ? shapes[i].Ring : null;
                if (ring == null || ring.Count < 3) { final[i] = Clipper2Lib.Clipper.Union(cut[i], lifted[i], Clipper2Lib.FillRule.NonZero); continue; }
                // A ringed shape grows by the lifted tiles, and then the ring's width is taken
                // back off. The kept outline is therefore the shape's part of judge plus lifted,
                // shrunk by the ring.
                double width = RingWidth(ring, cut[i]);
                var grown = Clipper2Lib.Clipper.InflatePaths(
                    Clipper2Lib.Clipper.Union(judge[i], lifted[i], Clipper2Lib.FillRule.NonZero),
                    -width, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 2.0, 2, 0.25);
                final[i] = Clipper2Lib.Clipper.Union(cut[i], Clipper2Lib.Clipper.Intersect(grown, S, Clipper2Lib.FillRule.NonZero), Clipper2Lib.FillRule.NonZero);
                plan.Shapes[i].RingMm = width;
            }

            // the outline, minus what an earlier shape already took, so no square metre
            // of land counts twice
            var W2 = new Clipper2Lib.PathsD();
            for (int i = 0; i < plan.Shapes.Count; i++)
            {
                var s = plan.Shapes[i];
                if (s.Refused != null) continue;
                // Each accepted shape takes only what earlier shapes have not taken, so AreaMm2
                // values sum without double counting.
                var mine = Clipper2Lib.Clipper.Difference(Clipper2Lib.Clipper.Intersect(final[i], S, Clipper2Lib.FillRule.NonZero), W2, Clipper2Lib.FillRule.NonZero);
                W2 = Clipper2Lib.Clipper.Union(W2, mine, Clipper2Lib.FillRule.NonZero);
                s.Outline = Loops(mine);
                s.AreaMm2 = AreaOf(mine);
                // the shape is a hole of every field it covers; it belongs to the field
                // its own cut shares most with
                double overlap = -1;
                for (int f = 0; f < fld.Count; f++)
                {
                    var w = Clipper2Lib.Clipper.Intersect(mine, fld[f], Clipper2Lib.FillRule.NonZero);
                    if (AreaOf(w) < 1) continue;
                    // Each hole loop is turned to start at the vertex farthest from the field's
                    // own loops, away from any shared edge.
                    s.Holes[f] = Loops(w).Select(l => StartInside(l, areas[f].Loops)).ToList();
                    double share = AreaOf(Clipper2Lib.Clipper.Intersect(cut[i], fld[f], Clipper2Lib.FillRule.NonZero));
                    // The owner is chosen from the shape's own cut, without the ring or lifted
                    // tiles, so growing into a neighbouring field does not move the shape.
                    if (share > overlap) { overlap = share; s.Owner = f; }
                }
            }
            plan.FieldMm2 = new double[areas.Count];
            for (int f = 0; f < areas.Count; f++)
            {
                // a field is its own outlines plus the holes its shapes make in it
                var loops = new List<IList<LayPt>>();
                foreach (var l in areas[f].Loops) if (l != null && l.Count >= 3) loops.Add(new List<LayPt>(l));
                foreach (var s in plan.Shapes)
                    if (s.Holes.TryGetValue(f, out var hs)) foreach (var h in hs) loops.Add(h);
                plan.AreaLoops.Add(loops);
                plan.FieldMm2[f] = LayCount.AreaMm2(loops);
            }

            if (fine && count)
            {
                // With one field, CountLoops gives one result, and the same object fills both
                // slots below.
                if (areas.Count == 1) plan.Count = new[] { LayCount.CountLoops(plan.AreaLoops[0], spec, pl, false), null };
                else plan.Count = LayCount.CountFloor(plan.AreaLoops.Cast<IList<IList<LayPt>>>().ToList(), spec, pl);
                if (areas.Count == 1) plan.Count[1] = plan.Count[0]; // one field, and every number is that field's
            }
            return plan;
        }

        /// <summary>
        /// A rectangle drawn along the grid axes, moved so its middle sits on a tile
        /// centre or a joint along each side, whichever keeps the larger end pieces.
        /// Any other outline is returned as it is.
        /// </summary>
        private static List<LayPt> OnTheGrid(List<LayPt> loop, LaySpec spec, LayPlace pl, ShapeCut sc)
        {
            // Only stack-bond grids are snapped; every other bond keeps the loop as drawn.
            if (spec.Bond != LayBond.Stack) return loop;
            var sp = Simplify(loop);
            if (sp.Count != 4) return loop;
            var fc = sp.Select(pl.ToLocal).ToList();
            for (int i = 0; i < 4; i++)
            {
                var d = fc[(i + 1) % 4] - fc[i];
                // every side within a twentieth of a degree of a grid axis
                double turn = Math.Abs(Math.Atan2(d.Y, d.X) * 180 / Math.PI) % 90;
                // Any side more than 0.05° off a grid axis leaves the loop unmoved.
                if (Math.Min(turn, 90 - turn) > 0.05) return loop;
            }
            // a rectangle fills its own bounding box
            double x0 = fc.Min(p => p.X), x1 = fc.Max(p => p.X), y0 = fc.Min(p => p.Y), y1 = fc.Max(p => p.Y);
            // An axis-aligned quadrilateral whose area differs from its bounding box by more than
            // 0.1% is not a rectangle, so it is left unmoved.
            if (Math.Abs(Math.Abs(LayMath.Area(fc)) - (x1 - x0) * (y1 - y0)) > 1e-3 * (x1 - x0) * (y1 - y0)) return loop;
            var m = LayPattern.Module(spec);
            // Each axis picks the offset that keeps the larger end pieces: module A along, module
            // B across.
            bool upDown = OnCentre(x1 - x0, m.A, out double cLong), acrossIt = OnCentre(y1 - y0, m.B, out double cAcross);
            // The middle of the box is snapped to the nearest tile centre or joint. With A = 300
            // and upDown true, gx = 1000 snaps to 150 + 3·300 = 1050, a move of 50.
            double gx = (x0 + x1) / 2, gy = (y0 + y1) / 2, kx = Snap(gx, m.A, upDown ? m.A / 2 : 0), ky = Snap(gy, m.B, acrossIt ? m.B / 2 : 0);
            double mx = kx - gx, my = ky - gy;
            sc.OnGrid = true;
            sc.GridWords = (upDown ? "a tile centre" : "a joint") + " along, " + (acrossIt ? "a tile centre" : "a joint") + " across";
            // The move is found in grid axes and turned into a world vector as the difference of
            // two mapped points, so the grid's origin drops out.
            var a0 = pl.ToWorld(new LayPt(0, 0)); var a1 = pl.ToWorld(new LayPt(mx, my)); sc.Moved = a1 - a0;
            return loop.Select(p => p + sc.Moved).ToList();
        }

        /// <summary>The nearest grid position to x, for a grid of the given pitch
        /// shifted by off.</summary>
        private static double Snap(double x, double pitch, double off)
        {
            return off + Math.Round((x - off) / pitch) * pitch;
        }

        /// <summary>A loop without repeated points, its closing repeat, and collinear
        /// points.</summary>
        private static List<LayPt> Simplify(IList<LayPt> loop)
        {
            var s = new List<LayPt>();
            // Points within 1e-6 of the previous point are dropped, and so is a closing point
            // repeating the first.
            foreach (var p in loop) if (s.Count == 0 || (s[s.Count - 1] - p).Length > 1e-6) s.Add(p);
            if (s.Count > 1 && (s[0] - s[s.Count - 1]).Length <= 1e-6) s.RemoveAt(s.Count - 1);
            bool again = true;
            // Collinear points are removed one at a time, restarting after each removal, until
            // none is left. Never fewer than three points remain.
            while (again && s.Count > 3)
            {
                again = false;
                for (int i = 0; i < s.Count; i++)
                {
                    var p = s[(i + s.Count - 1) % s.Count]; var c = s[i]; var n = s[(i + 1) % s.Count];
                    var a = c - p; var b = n - c;
                    // The cross product is scaled by the side lengths, so the collinear test is
                    // relative, with a floor of 1 for short sides.
                    if (Math.Abs(a.X * b.Y - a.Y * b.X) <= 1e-6 * Math.Max(1, a.Length * b.Length)) { s.RemoveAt(i); again = true; break; }
                }
            }
            return s;
        }

        /// <summary>A tile's grid cell: its bounding box in grid axes, grown by half
        /// the gap on every side.</summary>
        private static List<LayPt> Cell(IList<LayPt> face, LayPlace pl, double half)
        {
            var fl = face.Select(pl.ToLocal).ToList();
            // The cell is taken in grid axes and then mapped back, so it stays aligned with a
            // turned grid.
            double u0 = fl.Min(p => p.X) - half, u1 = fl.Max(p => p.X) + half, r0 = fl.Min(p => p.Y) - half, r1 = fl.Max(p => p.Y) + half;
            return new List<LayPt> { pl.ToWorld(new LayPt(u0, r0)), pl.ToWorld(new LayPt(u1, r0)), pl.ToWorld(new LayPt(u1, r1)), pl.ToWorld(new LayPt(u0, r1)) };
        }

        /// <summary>
        /// The grid cells of every tile the shape touches.
        /// </summary>
        private static Clipper2Lib.PathsD Cells(Clipper2Lib.PathsD S, LaySpec spec, LayPlace pl)
        {
            var cells = new Clipper2Lib.PathsD();
            Bounds(S, out double sx0, out double sy0, out double sx1, out double sy1);
            var box = new[] { new LayPt(sx0, sy0), new LayPt(sx1, sy0), new LayPt(sx1, sy1), new LayPt(sx0, sy1) };
            double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
            foreach (var p in box)
            {
                var l = pl.ToLocal(p);
                bx0 = Math.Min(bx0, l.X); by0 = Math.Min(by0, l.Y); bx1 = Math.Max(bx1, l.X); by1 = Math.Max(by1, l.Y);
            }
            double hh = spec.EffGap / 2;
            foreach (var t in LayCount.TilesEnum(spec, bx0, by0, bx1, by1, pl))
            {
                double full = Math.Abs(LayMath.Area(t));
                if (full <= 0) continue;
                var tp = new Clipper2Lib.PathsD(); tp.Add(Path(t));
                double part = AreaOf(Clipper2Lib.Clipper.Intersect(tp, S, Clipper2Lib.FillRule.NonZero));
                // Tiles covered by a millionth of their area or less are not counted as touched.
                if (part <= 1e-6 * full) continue;
                cells.Add(Path(Cell(t, pl, hh)));
            }
            return cells;
        }

        /// <summary>The width of the kept part of a tile, as a share of the tile.</summary>
        private static double Width(Clipper2Lib.PathsD kept, IList<LayPt> tile, LayPlace pl)
        {
            var f = new List<LayPt>();
            foreach (var p in kept) foreach (var v in p) f.Add(new LayPt(v.x, v.y));
            return LayCount.WidthRatio(f, tile, pl);
        }

        /// <summary>
        /// Where a shape would be moved when placed onto the tile grid, and words saying
        /// what it was snapped to; false when it is not moved.
        /// </summary>
        public static bool GridMove(IList<LayPt> loopMm, LaySpec spec, LayPlace place, out LayPt delta, out string words)
        {
            delta = new LayPt(0, 0); words = null;
            if (loopMm == null || loopMm.Count < 3 || spec == null || !LayPattern.Module(spec).Fits) return false;
            var sc = new ShapeCut();
            // A copy of the loop is passed in; only the ShapeCut filled by OnTheGrid is read back.
            OnTheGrid(loopMm.ToList(), spec, place, sc);
            if (!sc.OnGrid) return false;
            delta = sc.Moved; words = sc.GridWords;
            return true;
        }

        /// <summary>
        /// The area of a line's outline that lies outside a field's outer loop; zero when
        /// either is not a closed loop.
        /// </summary>
        public static double OutsideMm2(IList<LayPt> lineMm, IList<LayPt> fieldOuterMm)
        {
            if (lineMm == null || lineMm.Count < 3 || fieldOuterMm == null || fieldOuterMm.Count < 3) return 0;
            var P = new Clipper2Lib.PathsD(); P.Add(Path(lineMm));
            var F = new Clipper2Lib.PathsD(); F.Add(Path(fieldOuterMm));
            return AreaOf(Clipper2Lib.Clipper.Difference(P, F, Clipper2Lib.FillRule.NonZero));
        }

        /// <summary>How many tiles of the field a line's outline covers only partly.</summary>
        public static int TilesCut(IList<LayPt> lineMm, IList<IList<LayPt>> fieldMm, LaySpec spec, LayPlace place)
        {
            if (lineMm == null || lineMm.Count < 3 || fieldMm == null || fieldMm.Count == 0 || spec == null || !LayPattern.Module(spec).Fits) return 0;
            var F = Clipper2Lib.Clipper.Union(Paths(fieldMm), null, Clipper2Lib.FillRule.EvenOdd);
            var P = new Clipper2Lib.PathsD(); P.Add(Path(lineMm));
            var C = Clipper2Lib.Clipper.Intersect(P, F, Clipper2Lib.FillRule.NonZero);
            if (AreaOf(C) < TouchMm2) return 0;
            Bounds(C, out double x0, out double y0, out double x1, out double y1);
            var corners = new[] { new LayPt(x0, y0), new LayPt(x1, y0), new LayPt(x1, y1), new LayPt(x0, y1) };
            double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
            foreach (var c in corners)
            {
                var l = place.ToLocal(c);
                bx0 = Math.Min(bx0, l.X); by0 = Math.Min(by0, l.Y); bx1 = Math.Max(bx1, l.X); by1 = Math.Max(by1, l.Y);
            }
            int n = 0;
            foreach (var t in LayCount.TilesEnum(spec, bx0, by0, bx1, by1, place))
            {
                double full = Math.Abs(LayMath.Area(t));
                if (full <= 0) continue;
                var tp = new Clipper2Lib.PathsD(); tp.Add(Path(t));
                var inF = Clipper2Lib.Clipper.Intersect(tp, F, Clipper2Lib.FillRule.NonZero);
                double part = AreaOf(inF);
                if (part < 1e-6 * full) continue;
                double shipPart = AreaOf(Clipper2Lib.Clipper.Intersect(tp, C, Clipper2Lib.FillRule.NonZero));
                // part is above zero here, because tiles with less than a millionth inside the
                // field were skipped.
                double lapsed = shipPart / part;
                // A tile counts as cut only when the line covers between 0.4% and 99.6% of its
                // in-field part, the same limits as in Cut.
                if (lapsed > 0.004 && lapsed < 0.996) n++;
            }
            return n;
        }

        // -------- keeping ---------------------------------------------------

        /// <summary>
        /// The same cut, but a shape that is refused and has a placed outline in
        /// <paramref name="was"/> (indexed by shape order) keeps that outline: it is added
        /// to the field it lies in as a hole, its refusal is kept, and the rest are cut
        /// again. An outline refused for lying outside its field is not added.
        /// </summary>
        public static ShapePlan CutKeeping(IList<ShapeArea> areas, IList<ShapeIn> shapes,
            IList<IList<LayPt>> was, LaySpec spec, LayPlace? place, bool count = true)
        {
            shapes = shapes ?? new List<ShapeIn>();
            // the refusal of every shape kept where it was
            var kept = new Dictionary<int, string>();
            // Each pass either pins at least one more refused shape to its earlier outline or
            // returns. So at most shapes.Count + 1 passes are needed before the final fallback.
            for (int pass = 0; pass <= shapes.Count; pass++)
            {
                var a = new List<ShapeArea>();
                // Each pass starts from fresh copies of the field loops, so holes added in one
                // pass do not pile up in the next.
                foreach (var x in areas ?? new List<ShapeArea>()) a.Add(new ShapeArea { Handle = x.Handle, Loops = x.Loops.ToList() });
                foreach (var i in kept.Keys)
                {
                    // An outline refused for lying outside its field is not added as a hole,
                    // because it has no field to sit in.
                    if (kept[i] == OutsideRefusal) continue;
                    var aside = was[i];
                    if (aside == null || aside.Count < 3 || a.Count == 0) continue;
                    var mid = LayMath.Centroid(aside);
                    (a.FirstOrDefault(s =>
                    {
                        var o = Outer(s.Loops);
                        return o != null && LayMath.Inside(o, mid);
                    }) ?? a[0]).Loops.Add(aside.ToList());
                }
                var open = Enumerable.Range(0, shapes.Count).Where(i => !kept.ContainsKey(i)).ToList();
                var pl = Cut(a, open.Select(i => shapes[i]).ToList(), spec, place, count);
                var laid = new List<int>();
                for (int j = 0; j < open.Count; j++)
                    if (pl.Shapes[j].Refused != null && was != null && open[j] < was.Count && was[open[j]] != null)
                    {
                        kept[open[j]] = pl.Shapes[j].Refused;
                        laid.Add(open[j]);
                    }
                if (laid.Count == 0)
                {
                    // the plan in shape order
                    var byOrder = new List<ShapeCut>();
                    for (int i = 0, n = 0; i < shapes.Count; i++)
                    {
                        if (kept.ContainsKey(i)) byOrder.Add(new ShapeCut { Id = shapes[i].Id ?? "", Name = shapes[i].Name ?? "", Fill = shapes[i].Fill, Refused = kept[i], Kept = true });
                        else byOrder.Add(pl.Shapes[n++]);
                    }
                    pl.Shapes.Clear(); pl.Shapes.AddRange(byOrder);
                    return pl;
                }
            }
            // Reached only if the passes run out without settling; it cuts everything without
            // keeping.
            return Cut(areas, shapes, spec, place, count);
        }

        // -------- facts -----------------------------------------------------

        /// <summary>
        /// One shopping row for a cut shape: what fills it, its area and, for whole
        /// tiles, the pieces counted off its own outline.
        /// </summary>
        public static ShapeRow Row(ShapeCut s, string with, LaySpec fillSpec = null, double fillAngleDeg = 0)
        {
            var r = new ShapeRow { Fill = s != null ? s.Fill : ShapeFill.LeftEmpty, With = with };
            if (s == null || s.Refused != null) { r.Words = "not cut"; return r; }
            switch (r.Fill)
            {
                // Ringed shapes get their rows from RingRows, so no area is set here.
                case ShapeFill.Rings: r.Words = "rings: a row per ring and one for the middle (RingRows)"; return r;
                case ShapeFill.LeftEmpty: r.With = null; r.Words = "left empty: nothing counted"; return r;
            }
            // Without a chosen fill, the area is still set, but the row is not counted.
            r.Counted = !string.IsNullOrEmpty(with);
            r.M2 = s.AreaMm2 / 1e6;
            if (r.Fill == ShapeFill.AnotherTile && fillSpec != null && LayPattern.Module(fillSpec).Fits && s.Outline.Count > 0)
            {
                var loops = s.Outline.Cast<IList<LayPt>>().ToList();
                var origin = LayCount.CentredOrigin(Outer(loops), fillSpec, fillAngleDeg);
                r.Pieces = LayCount.CountLoops(loops, fillSpec, new LayPlace(origin, fillAngleDeg), false);
            }
            r.Words = r.Counted ? r.M2.ToString("0.00", Inv) + " m²" + (r.Pieces != null ? " · " + r.Pieces.Pieces.ToString("N0", Inv) + " pieces" : "") : "pick what fills it";
            return r;
        }

        /// <summary>
        /// A ringed shape's plan as shopping rows: one row per ring and one for the middle.
        /// </summary>
        public static List<ShapeRow> RingRows(RingsPlan plan, ShapeFill middle, string middleWith, LaySpec middleSpec)
        {
            var rows = new List<ShapeRow>();
            if (plan == null) return rows;
            foreach (var q in plan.Rings)
            {
                var r = new ShapeRow { Fill = ShapeFill.Rings, With = string.IsNullOrEmpty(q.With) ? null : q.With, Counted = q.Refused == null && !string.IsNullOrEmpty(q.With), M2 = q.AreaMm2 / 1e6 };
                r.Words = ShapeRings.Words(q);
                // Tapered pieces, cut pieces and centre stones all count as cut pieces.
                if (r.Counted) r.Pieces = new LayCountResult { Full = q.Whole, Cut = q.Tapered + q.Cut + q.CentreStones };
                rows.Add(r);
            }
            if (plan.Middle.Count > 0)
            {
                var r = new ShapeRow { Fill = middle, With = middle == ShapeFill.AnotherTile ? middleWith : null, M2 = plan.MiddleMm2 / 1e6 };
                r.Counted = middle == ShapeFill.AnotherTile && !string.IsNullOrEmpty(middleWith);
                if (r.Counted && middleSpec != null && LayPattern.Module(middleSpec).Fits)
                {
                    var loops = plan.Middle.Cast<IList<LayPt>>().ToList();
                    // The count is centred on the first middle loop, with the grid unturned.
                    var origin = LayCount.CentredOrigin(loops[0], middleSpec, 0);
                    r.Pieces = LayCount.CountLoops(loops, middleSpec, new LayPlace(origin, 0), false);
                }
                r.Words = middle == ShapeFill.LeftEmpty ? "the middle left empty: nothing counted" : (r.Counted ? "the middle · " + r.M2.ToString("0.00", Inv) + " m²" : "the middle: pick its tile");
                rows.Add(r);
            }
            return rows;
        }

        // -------- units -----------------------------------------------------

        public static List<LayPt> ToMm(IList<LayPt> l, double mmPerU) { double k = mmPerU > 0 ? mmPerU : 1; return l.Select(p => p * k).ToList(); }
        public static List<LayPt> ToUnits(IList<LayPt> l, double mmPerU) { double k = mmPerU > 0 ? 1 / mmPerU : 1; return l.Select(p => p * k).ToList(); }
        public static List<IList<LayPt>> ToMm(IEnumerable<IList<LayPt>> ls, double mmPerU) { return ls.Select(l => (IList<LayPt>)ToMm(l, mmPerU)).ToList(); }

        // ---- curves and chords ---------------------------------------------

        /// <summary>The circle as chords within half a millimetre of it, at least sixteen.</summary>
        public static List<LayPt> Circle(LayPt c, double rMm)
        {
            double r = Math.Abs(rMm);
            // A chord angle of 2·acos(1 − 0.5/r) keeps the sagitta at 0.5 mm. For r = 1000 that is
            // about 0.063 rad, so about 100 chords. The radius is floored at 0.5 so the acos
            // argument stays in range.
            double step = 2 * Math.Acos(Math.Max(-1, Math.Min(1, 1 - 0.5 / Math.Max(r, 0.5))));
            // The chord count is held between 16 and 2048.
            int n = Math.Max(16, Math.Min(2048, (int)Math.Ceiling(2 * Math.PI / Math.Max(step, 0.001))));
            var l = new List<LayPt>(n);
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * i / n;
                l.Add(new LayPt(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
            }
            return l;
        }

        /// <summary>The longest chord of a radius that stays within half a millimetre of the arc.</summary>
        private static double MaxChord(double r)
        {
            // A radius of half a millimetre or less never strays more than 0.5 from its diameter,
            // so the whole diameter is allowed.
            if (r <= 0.5) return 2 * r;
            double s = 2 * Math.Acos(Math.Max(-1, Math.Min(1, 1 - 0.5 / r)));
            return 2 * r * Math.Sin(s / 2);
        }

        private static double SignedAngle(LayPt a, LayPt b)
        {
            return Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y);
        }

        /// <summary>A dense loop read back as polyline vertices and bulges: every run of
        /// chords on one of the given arcs becomes a single bulged segment.</summary>
        public static BulgeLoop Bulged(IList<LayPt> loop, IList<ShapeArc> arcs, double tolMm = 0.6)
        {
            var r = new BulgeLoop();
            var l = loop == null ? new List<LayPt>() : loop.ToList();
            int n = l.Count;
            r.Dense = l;
            if (n < 3 || arcs == null || arcs.Count == 0) { r.V = new List<LayPt>(l); r.B = l.Select(_ => 0.0).ToList(); return r; }
            var seg = new int[n];
            for (int i = 0; i < n; i++)
            {
                var a = l[i]; var b = l[(i + 1) % n];
                double len = (b - a).Length;
                seg[i] = -1;
                for (int k = 0; k < arcs.Count && seg[i] < 0; k++)
                {
                    var ar = arcs[k];
                    if (ar == null || ar.R <= 0) continue;
                    // both ends on the arc, and no longer than a chord of it may be
                    if (Math.Abs((a - ar.C).Length - ar.R) > tolMm || Math.Abs((b - ar.C).Length - ar.R) > tolMm) continue;
                    // The 5% and tolMm slack let chords a little longer than the ideal length
                    // still match.
                    if (len <= 1e-9 || len > MaxChord(ar.R) * 1.05 + tolMm) continue;
                    seg[i] = k;
                }
            }
            // a whole circle passed as is
            if (seg.All(s => s >= 0 && s == seg[0]))
            {
                var ar = arcs[seg[0]];
                var d = l[0] - ar.C;
                double dl = d.Length;
                // a vertex at the centre itself has no direction of its own, so the
                // circle is split from the point east of the centre
                if (dl < 1e-12) d = new LayPt(ar.R, 0);
                else d *= ar.R / dl;
                double sgn = LayMath.Area(l) >= 0 ? 1 : -1;
                r.V = new List<LayPt> { ar.C + d, ar.C - d };
                r.B = new List<double> { sgn, sgn };
                r.Runs.Add(new[] { 0, n / 2 });
                r.Runs.Add(new[] { n / 2, n - 1 });
                return r;
            }
            int start = 0;
            // The walk starts at the first chord that begins a run, so a run never wraps past the
            // end of the list. If every chord belongs to one run, start stays 0.
            for (int i = 0; i < n; i++) if (seg[i] < 0 || seg[(i - 1 + n) % n] != seg[i]) { start = i; break; }
            var rot = new List<LayPt>(n);
            var rs = new int[n];
            for (int i = 0; i < n; i++) { rot.Add(l[(start + i) % n]); rs[i] = seg[(start + i) % n]; }
            r.Dense = rot;
            for (int i = 0; i < n;)
            {
                int k = rs[i];
                var j = i;
                // A run covers consecutive chords on the same arc. A single matching chord stays
                // straight, because j must exceed i.
                if (k >= 0) while (j + 1 < n && rs[j + 1] == k) j++;
                if (k >= 0 && j > i)
                {
                    double swp = 0;
                    var c = arcs[k].C;
                    for (int m = i; m <= j; m++) swp += SignedAngle(rot[m] - c, rot[(m + 1) % n] - c);
                    r.V.Add(rot[i]);
                    // The bulge is tan(sweep/4), the polyline convention. A quarter-circle sweep
                    // of π/2 gives tan(π/8) ≈ 0.414.
                    r.B.Add(Math.Tan(swp / 4));
                    // A run's end index is clamped to n − 1, so the closing chord back to index 0
                    // is recorded as ending at the last point.
                    r.Runs.Add(new[] { i, Math.Min(j + 1, n - 1) });
                    i = j + 1;
                    continue;
                }
                r.V.Add(rot[i]);
                r.B.Add(0);
                i++;
            }
            return r;
        }

        /// <summary>The circle a bulged segment lies on; radius zero for a straight one.</summary>
        public static ShapeArc ArcOf(LayPt p0, LayPt p1, double bulge)
        {
            var ch = p1 - p0;
            double L = ch.Length;
            if (L < 1e-12 || Math.Abs(bulge) < 1e-12) return new ShapeArc(p0, 0);
            double th = 4 * Math.Atan(bulge);
            // A chord L and an included angle θ give R = L / (2·sin(θ/2)). R carries the bulge's
            // sign, and this puts the centre on the correct side of the chord.
            double R = L / (2 * Math.Sin(th / 2));
            var m = (p0 + p1) * 0.5;
            var nrm = new LayPt(-ch.Y / L, ch.X / L);
            return new ShapeArc(m + nrm * (R * Math.Cos(th / 2)), Math.Abs(R));
        }

        /// <summary>A closed polyline with bulges divided into chords within a chord
        /// tolerance.</summary>
        public static List<LayPt> SampleBulges(IList<LayPt> v, IList<double> b, double chordTol)
        {
            var l = new List<LayPt>();
            if (v == null) return l;
            int n = v.Count;
            for (int i = 0; i < n; i++)
            {
                var a = v[i]; var c = v[(i + 1) % n];
                double bulge = b != null && i < b.Count ? b[i] : 0;
                l.Add(a);
                if (Math.Abs(bulge) < 1e-12) continue;
                var ch = c - a;
                double d = ch.Length;
                if (d < 1e-12) continue;
                double th = 4 * Math.Atan(bulge);
                double R = d / (2 * Math.Sin(th / 2));
                var m = (a + c) * 0.5;
                var nrm = new LayPt(-ch.Y / d, ch.X / d);
                var cen = m + nrm * (R * Math.Cos(th / 2));
                double a0 = Math.Atan2(a.Y - cen.Y, a.X - cen.X);
                double ar = Math.Abs(R);
                double step = 2 * Math.Acos(Math.Max(-1, Math.Min(1, 1 - chordTol / Math.Max(ar, chordTol))));
                // Each arc gets at least two pieces and at most 1024. The vertex at c is added by
                // the next segment, so it is not repeated here.
                int k = Math.Max(2, Math.Min(1024, (int)Math.Ceiling(Math.Abs(th) / Math.Max(step, 1e-4))));
                for (int m2 = 1; m2 < k; m2++)
                {
                    double a1 = a0 + th * m2 / k;
                    l.Add(new LayPt(cen.X + ar * Math.Cos(a1), cen.Y + ar * Math.Sin(a1)));
                }
            }
            return l;
        }

        /// <summary>True when a bulge loop is exactly one whole circle.</summary>
        public static bool IsWholeCircle(BulgeLoop bl, ShapeArc a, double tol)
        {
            if (bl == null || a == null || bl.V.Count != 2 || bl.B.Count != 2) return false;
            // Bulge magnitude 1 is a half circle, so two of them make a full turn.
            if (!bl.B.All(x => Math.Abs(Math.Abs(x) - 1) < 1e-9)) return false;
            return bl.V.All(p => Math.Abs((p - a.C).Length - a.R) <= tol);
        }

        /// <summary>Two outlines that are the same ring, walked in either
        /// direction or starting wherever - every vertex of each sits on a
        /// segment of the other, and the enclosed square metres agree.</summary>
        public static bool SameOutline(IList<LayPt> a, IList<LayPt> b, double tol)
        {
            if (a == null || b == null || a.Count < 3 || b.Count < 3) return false;
            double S = Math.Abs(LayMath.Area(a)), T = Math.Abs(LayMath.Area(b));
            // Areas must agree within 1%, which is checked before the costlier vertex-on-segment
            // test.
            if (Math.Abs(S - T) > 0.01 * Math.Max(S, T)) return false;
            Func<LayPt, IList<LayPt>, bool> on = (p, l) =>
            {
                for (int i = 0; i < l.Count; i++) if (SegDist(p, l[i], l[(i + 1) % l.Count]) <= tol) return true;
                return false;
            };
            return a.All(p => on(p, b)) && b.All(p => on(p, a));
        }

        // ---- mechanics ------------------------------------------------------

        private static Clipper2Lib.PathD Path(IEnumerable<LayPt> l)
        { var q = new Clipper2Lib.PathD(); foreach (var p in l) q.Add(new Clipper2Lib.PointD(p.X, p.Y)); return q; }
        private static Clipper2Lib.PathsD Paths(IEnumerable<IList<LayPt>> ls)
        { var r = new Clipper2Lib.PathsD(); foreach (var l in ls) if (l != null && l.Count >= 3) r.Add(Path(l)); return r; }
        private static Clipper2Lib.PathsD Join(IEnumerable<Clipper2Lib.PathsD> ps)
        { var r = new Clipper2Lib.PathsD(); foreach (var p in ps) r.AddRange(p); return r; }
        private static double AreaOf(Clipper2Lib.PathsD p)
        { double s = 0; foreach (var q in p) s += Clipper2Lib.Clipper.Area(q); return Math.Abs(s); }
        private static List<List<LayPt>> Loops(Clipper2Lib.PathsD p)
        {
            return p.Where(q => q.Count >= 3).Select(q => q.Select(v => new LayPt(v.x, v.y)).ToList()).ToList();
        }

        /// <summary>The loop turned to start at the vertex farthest from the other
        /// outlines.</summary>
        private static List<LayPt> StartInside(List<LayPt> l, IList<IList<LayPt>> others)
        {
            if (l == null || l.Count < 3 || others == null) return l;
            int best = 0; double bd = -1;
            for (int i = 0; i < l.Count; i++)
            {
                double d = double.MaxValue;
                foreach (var o in others)
                {
                    if (o == null || o.Count < 2) continue;
                    for (int k = 0; k < o.Count; k++) d = Math.Min(d, SegDist(l[i], o[k], o[(k + 1) % o.Count]));
                }
                if (d > bd) { bd = d; best = i; }
            }
            // A start that already sits at index 0 returns the same list rather than a copy.
            if (best == 0) return l;
            var r = new List<LayPt>(l.Count);
            for (int i = 0; i < l.Count; i++) r.Add(l[(best + i) % l.Count]);
            return r;
        }

        /// <summary>The mean distance from a ring's points to a shape's outline.</summary>
        private static double RingWidth(IList<LayPt> ring, Clipper2Lib.PathsD shape)
        {
            var outline = Loops(shape);
            if (outline.Count == 0) return 0;
            double s = 0; int n = 0;
            foreach (var p in ring)
            {
                double d = double.MaxValue;
                foreach (var l in outline)
                    for (int i = 0; i < l.Count; i++) d = Math.Min(d, SegDist(p, l[i], l[(i + 1) % l.Count]));
                // Ring points are counted only when the outline had at least one segment to
                // measure against.
                if (d < double.MaxValue) { s += d; n++; }
            }
            return n > 0 ? s / n : 0;
        }

        private static double SegDist(LayPt p, LayPt a, LayPt b)
        {
            var ab = b - a;
            // A zero-length segment measures to its start point.
            double t = ab.Dot(ab) > 0 ? Math.Max(0, Math.Min(1, (p - a).Dot(ab) / ab.Dot(ab))) : 0;
            return (a + ab * t - p).Length;
        }

        /// <summary>The loop with the largest area - a field's outer outline.</summary>
        private static IList<LayPt> Outer(IList<IList<LayPt>> loops)
        {
            IList<LayPt> out_ = null; double best = -1;
            if (loops != null) foreach (var l in loops)
                {
                    if (l == null || l.Count < 3) continue;
                    double sa = Math.Abs(LayMath.Area(l));
                    if (sa > best) { best = sa; out_ = l; }
                }
            return out_;
        }

        /// <summary>The bounding box of the paths; all zero when there are none.</summary>
        private static void Bounds(Clipper2Lib.PathsD p, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            foreach (var s in p) foreach (var v in s) { x0 = Math.Min(x0, v.x); y0 = Math.Min(y0, v.y); x1 = Math.Max(x1, v.x); y1 = Math.Max(y1, v.y); }
            // No points leaves min above max, so every bound is set to zero.
            if (x0 > x1) x0 = y0 = x1 = y1 = 0;
        }
    }
}
