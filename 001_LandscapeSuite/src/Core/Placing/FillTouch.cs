using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// The 'Touching' mode of the lay tools. Plants are placed so that their CROWNS (design widths) just
    /// touch, without overlapping. Rows of plants run along the chosen direction. The points of the fill
    /// rule (square or triangular grid) are laid inside the area, and every point keeps at least an inset
    /// from the edge. By default that inset is a quarter of the design width.
    /// </summary>
    public static class FillTouch
    {
        // Share of the design width that a row point has to keep from the area's edge.
        public const double InsetShare = 0.25;

        // Rows are tried at this many offsets along and across the rows.
        public const int Phases = 6;

        /// <summary>rows with the default inset of a quarter of the crown</summary>
        public static List<LayPt> Rows(FillArea area, double crown, RowFrame frame)
            => Rows(area, crown, frame, crown * InsetShare);

        /// <summary>
        /// like the above with an explicit minimum distance of a plant from the edge, on the triangular
        /// grid. At 0 every point still lies inside the area.
        /// </summary>
        public static List<LayPt> Rows(FillArea area, double crown, RowFrame frame, double setBack)
            => Rows(area, crown, frame, setBack, FillGrid.Triangular);

        /// <summary>
        /// like the above with the fill rule (square or triangular grid) given explicitly.
        /// </summary>
        public static List<LayPt> Rows(FillArea area, double crown, RowFrame frame, double setBack, FillGrid grid)
        {
            var best = new List<LayPt>();
            if (area == null || area.Outers.Count == 0 || !(crown > 0) || frame == null) return best;
            bool square = grid == FillGrid.Square;
            double inset = Math.Max(0, setBack);
            // Triangular rows lie crown × √3/2 apart, so neighbours in the next row sit exactly
            // one crown away; a 1 m crown gives about 0.866 m.
            double rowDist = square ? crown : crown * 0.86602540378;          // the fill rule's row distance
            double ux = Math.Cos(frame.Angle), uy = Math.Sin(frame.Angle);   // along a row

            // a passage that holds only a winding row: the rows bend along it
            if (!square && FillBend.Wants(area, crown, inset, frame, out double halfWidth))
            {
                var bent = FillBend.Rows(area, crown, inset, halfWidth);
                // If the bent rows yield nothing, the code falls through to straight rows.
                if (bent.Count > 0) { FillIn(area, bent, crown, inset); return bent; }
            }

            // the row grid is shifted along the rows and across them. A layout replaces the best so far
            // when it holds more points, or when it holds as many points with more clearance from the edge.
            double bestEdge = -1;
            // shifts across the rows go towards the frame's side
            int side = frame.Side >= 0 ? 1 : -1;
            const int passageShifts = 6;
            // Past 3000 grid cells only 2×2 shifts are tried instead of 6×6, and edge clearance is
            // not scored.
            int shifts = area.NetArea / (rowDist * crown) > 3000 ? 2 : passageShifts;   // big grids try fewer shifts
            for (int shiftO = 0; shiftO < shifts; shiftO++)
                for (int shiftD = 0; shiftD < shifts; shiftD++)
                {
                    // Shifts step through fractions of one row period, so shiftO = 3 of 6 moves
                    // the grid half a crown along the rows.
                    double along = crown * shiftO / shifts, pass = rowDist * shiftD / shifts;
                    var f = new RowFrame { Angle = frame.Angle, Side = frame.Side, Clear = frame.Clear,
                        EdgeLength = frame.EdgeLength,
                        Origin = new LayPt(frame.Origin.X + along * ux - side * pass * uy,
                                           frame.Origin.Y + along * uy + side * pass * ux) };
                    var pts = FillEngine.Lay(area, crown, inset, square ? FillGrid.Square : FillGrid.Triangular,
                                             f, 0, out _);
                    // A layout with fewer points than the best is dropped before its clearance is
                    // worked out.
                    if (pts.Count < best.Count) continue;
                    // the points' clearance from the edge, up to half a crown each
                    double edges = shifts == passageShifts
                        ? pts.Sum(p => Math.Min(area.EdgeDistance(p.X, p.Y), crown / 2)) : 0;
                    // With the clearance scored as 0, any equal count that comes later does not
                    // replace the best, since 0 is not more than 0.
                    if (pts.Count > best.Count || edges > bestEdge + 1e-9) { best = pts; bestEdge = edges; }
                }

            // up to 3000 points the rows are centred on the figure, then whatever they left is filled in
            if (best.Count <= 3000) best = Centre(area, best, crown, inset, ux, uy);
            FillIn(area, best, crown, inset);
            return best;
        }

        /// <summary>
        /// The bed: the rows a figure holds. If the figure is narrower than one plant, it gets the
        /// winding row or the thin fill, whichever holds more. <paramref name="narrow"/> reports whether
        /// the figure was laid as such a narrow one.
        /// </summary>
        public static List<LayPt> Bed(FillArea area, double crown, RowFrame frame, out bool narrow)
        {
            narrow = false;
            if (area == null || area.Outers.Count == 0 || !(crown > 0)) return new List<LayPt>();
            double halfWidth = FillBend.HalfWidth(area, crown);
            // A figure narrower than one crown cannot hold a straight row, so it is laid as
            // narrow.
            if (2 * halfWidth < crown)
            {
                narrow = true;
                // a winding row along it, or the figure filled in: whichever holds more wins
                var bend = FillBend.Rows(area, crown, 0, halfWidth);
                var thick = Thin(area, crown);
                // On equal counts the winding row wins, because only a strictly larger thin fill
                // replaces it.
                return thick.Count > bend.Count ? thick : bend;   // on a draw the winding row stays
            }
            var rows = Rows(area, crown, frame);
            // Rows that come back empty fall back to Thin, and narrow is still reported.
            if (rows.Count > 0) return rows;
            // no rows fit: the figure is laid as a thin one
            narrow = true;
            return Thin(area, crown);
        }

        /// <summary>
        /// Fills a thin figure with whatever the fill-in finds without an inset. If nothing fits, it
        /// places one plant at the interior point farthest from the boundary, or at the middle of the
        /// bounds when no grid point lies inside.
        /// </summary>
        public static List<LayPt> Thin(FillArea area, double crown)
        {
            var empty = new List<LayPt>();
            if (area == null || area.Outers.Count == 0 || !(crown > 0)) return empty;
            var got = new List<LayPt>();
            // An inset of 0 lets any point inside the area count, however close to the edge.
            FillIn(area, got, crown, 0);                 // at least what an un-fattened grid keeps
            if (got.Count > 0) return got;
            // nothing fitted: the point farthest from the boundary, on a grid of twelve cells across
            area.Bounds(out double minX, out double minY, out double maxX, out double maxY);
            // A figure with zero width or height gets no scan, so the scan cannot loop forever on
            // it.
            double span = Math.Min(maxX - minX, maxY - minY);
            double cell = span > 0 ? span / 12 : double.PositiveInfinity;
            double best = -1; var p = new LayPt((minX + maxX) / 2, (minY + maxY) / 2);
            for (double y = minY + cell / 2; y <= maxY; y += cell)
                for (double x = minX + cell / 2; x <= maxX; x += cell)
                {
                    if (!area.Inside(x, y)) continue;
                    double d = area.EdgeDistance(x, y);      // boundary OR hole, whichever is nearer
                    if (d > best) { best = d; p = new LayPt(x, y); }
                }
            // The midpoint of the bounds is kept when no scan point lies inside, so exactly one
            // plant is always returned.
            got.Add(p); return got;
        }

        /// <summary>Slides the points along and then across the rows towards the middle of the figure's
        /// outer bounds. A slide is rejected if it would put a point outside the area or closer to the
        /// edge than the inset. A rejected slide is tried shorter, in tenths, and is left alone if none
        /// fits.</summary>
        static List<LayPt> Centre(FillArea area, List<LayPt> pts, double crown, double inset,
                                  double ux, double uy)
        {
            if (pts.Count == 0) return pts;
            Func<List<LayPt>, double> coverage = l =>
            {
                double sum = 0;
                foreach (var p in l)
                {
                    if (!area.Inside(p.X, p.Y)) return -1;
                    double d = area.EdgeDistance(p.X, p.Y);
                    // A score of -1 marks a layout that is rejected: a point outside the area or
                    // inside the inset.
                    if (d < inset - 1e-9) return -1;
                    sum += Math.Min(d, crown / 2);
                }
                return sum;
            };
            var cur = pts;
            foreach (var axis in new[] { new LayPt(ux, uy), new LayPt(-uy, ux) })
            {
                // The first pass slides along the rows, the second across them, each time on the
                // already-shifted points.
                double lo = cur.Min(p => p.Dot(axis)), hi = cur.Max(p => p.Dot(axis));
                double bLo = double.MaxValue, bHi = double.MinValue;
                foreach (var ring in area.Outers)
                    foreach (var v in ring) { double d = v.Dot(axis); bLo = Math.Min(bLo, d); bHi = Math.Max(bHi, d); }
                // The shift lines up the middle of the points' span with the middle of the outer
                // rings' span on this axis; holes are not counted.
                double shift = (bLo + bHi - (lo + hi)) / 2;
                for (int a = 10; a >= 1; a--)
                {
                    double t = shift * a / 10;
                    // A shift that is already near zero ends the search for this axis.
                    if (Math.Abs(t) < 1e-9) break;
                    var cand = cur.Select(p => new LayPt(p.X + axis.X * t, p.Y + axis.Y * t)).ToList();
                    // The longest fitting tenth of the shift is taken; if none fits, the points
                    // stay where they are.
                    if (coverage(cand) >= 0) { cur = cand; break; }
                }
            }
            return cur;
        }

        // ---------------- fill whatever the rows left ----------------

        /// <summary>
        /// Adds points wherever no plant stands within a crown. The figure is scanned on a grid with a
        /// cell of an eighth of a crown. A point is kept if it lies inside the area and at least the
        /// inset from the edge. Kept points are laid deepest first.
        /// </summary>
        static void FillIn(FillArea area, List<LayPt> got, double crown, double inset)
        {
            area.Bounds(out double minX, out double minY, out double maxX, out double maxY);
            // An eighth-crown scan places gaps to within about 12% of a crown.
            double cell = crown / 8;
            var grid = new Dictionary<long, List<LayPt>>();
            Action<LayPt> put = p =>
            {
                // Bucket keys use the crown as the cell, so Near only has to check the 3×3 block
                // of cells around a point.
                long k = Key(p, crown);
                if (!grid.TryGetValue(k, out var b)) grid[k] = b = new List<LayPt>();
                b.Add(p);
            };
            foreach (var p in got) put(p);
            // The slightly shrunk crown lets points exactly one crown apart count as touching
            // rather than overlapping.
            double need = crown * 0.999999;            // a keep is the crown, give or take rounding
            var adds = new List<KeyValuePair<LayPt, double>>();
            for (double y = minY + cell / 2; y <= maxY; y += cell)
                for (double x = minX + cell / 2; x <= maxX; x += cell)
                {
                    var p = new LayPt(x, y);
                    // Spots already covered are skipped before the costlier Inside and
                    // EdgeDistance checks.
                    if (Near(grid, p, crown, need)) continue;       // a plant already stands on this spot
                    if (!area.Inside(x, y)) continue;
                    double d = area.EdgeDistance(x, y);
                    if (d >= inset - 1e-9) adds.Add(new KeyValuePair<LayPt, double>(p, d));
                    // This break leaves only the inner loop; the outer loop keeps scanning, and no
                    // more adds are taken once past the cap.
                    if (adds.Count > 200000) break;                 // kill a runaway grid
                }
            // Deepest spots go first so gaps fill from the middle out; ties fall back to X then Y,
            // so results repeat exactly.
            foreach (var add in adds.OrderByDescending(k => k.Value).ThenBy(k => k.Key.X).ThenBy(k => k.Key.Y))
            {
                var p = add.Key;
                // Candidates are checked again because a deeper candidate added earlier may now
                // cover this spot.
                if (Near(grid, p, crown, need)) continue;           // a plant laid before it covers the spot
                got.Add(p); put(p);
            }
        }

        /// <summary>the grid key of a point, with the caller's cell size</summary>
        static long Key(LayPt p, double cell)
        {
            long gx = (long)Math.Floor(p.X / cell), gy = (long)Math.Floor(p.Y / cell);
            return (gx << 32) ^ (gy & 0xffffffffL);
        }

        /// <summary>is a point already laid within one plant of another?</summary>
        static bool Near(Dictionary<long, List<LayPt>> grid, LayPt p, double cell, double need)
        {
            // Correct only when cell is at least need; otherwise a point within need could sit
            // beyond the 3×3 block.
            long cx = (long)Math.Floor(p.X / cell), cy = (long)Math.Floor(p.Y / cell);
            for (long x = cx - 1; x <= cx + 1; x++)
                for (long y = cy - 1; y <= cy + 1; y++)
                    if (grid.TryGetValue((x << 32) ^ (y & 0xffffffffL), out var b))
                        foreach (var q in b)
                            if ((q - p).Length < need) return true;
            return false;
        }
    }
}
