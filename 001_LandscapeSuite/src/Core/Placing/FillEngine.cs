using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// Fill Plants's placing logic, kept apart from the tool so it can be
    /// tested with nothing of AutoCAD about it.
    ///
    /// Patterns: a row grid under any angle, a hexagonal Triangular grid, and
    /// Natural (a pseudo-random field). Rows follow the longest clear edge,
    /// a given line, or the U.C.S. Setting back keeps plants off the outer
    /// edge and off every inner boundary.
    ///
    /// Spread apportions the positions among the kinds of plant — Bands
    /// (along the row angle), Drifts (patches of a seeded field) or
    /// Scattered. Clump arranges a group of plants: a Ring, a Centred group
    /// with one in the middle, or a pseudo-random Natural group.
    /// </summary>
    public static class FillEngine
    {
        /// <summary>
        /// The keys are matched lower-cased and index-for-index with SpreadNames; Spread treats any
        /// unknown key as drifts.
        /// </summary>
        public static readonly string[] Spreads = new[] { "bands", "drifts", "scattered" };
        public static readonly string[] SpreadNames = new[] { "Bands", "Drifts", "Scattered" };
        /// <summary>
        /// Matched lower-cased and index-for-index with ClumpShapeNames; Clump treats any unknown
        /// key as natural.
        /// </summary>
        public static readonly string[] ClumpShapes = new[] { "ring", "centred", "natural" };
        public static readonly string[] ClumpShapeNames = new[] { "Ring", "Centred", "Natural" };

        /// <summary>Share of the perimeter an edge must at least be to answer as a line.</summary>
        public const double ClearEdgeShare = 0.15;

        /// <summary>Nearest spacing of a Natural field, as a share of the spacing.</summary>
        public const double NaturalNear = 0.95;

        /// <summary>Nearest gap within a Natural clump, as a share of the spacing, and the growth of its room per attempt.</summary>
        public const double ClumpNear = 0.9;
        public const double ClumpRoom = 1.05;

        /// <summary>Ceiling on points one action places.</summary>
        public const int Limit = 200000;

        /// <summary>
        /// Shoelace sum: positive for an anticlockwise ring, negative for clockwise, 0 for null or
        /// fewer than three points. A unit square listed anticlockwise gives 1.
        /// </summary>
        public static double SignedArea(IList<LayPt> p)
        {
            double s = 0;
            int n = p == null ? 0 : p.Count;
            for (int i = 0; i < n; i++)
            {
                var a = p[i]; var b = p[(i + 1) % n];
                s += a.X * b.Y - b.X * a.Y;
            }

            return s / 2.0;
        }

        /// <summary>
        /// The closing edge from the last point back to the first is counted, so a unit square
        /// gives 4.
        /// </summary>
        public static double Perimeter(IList<LayPt> p)
        {
            double total = 0;
            int n = p == null ? 0 : p.Count;
            for (int i = 0; i < n; i++)
            {
                var a = p[i]; var b = p[(i + 1) % n];
                total += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            }

            return total;
        }

        /// <summary>
        /// Even-odd ray cast to the right of the point; the crossing test skips horizontal edges,
        /// so the division never meets a zero height. Points exactly on an edge may fall either
        /// way.
        /// </summary>
        public static bool PointIn(IList<LayPt> poly, double x, double y)
        {
            bool inside = false;
            int n = poly.Count, j = n - 1;
            for (int i = 0; i < n; j = i++)
            {
                var pi = poly[i]; var pj = poly[j];
                if ((pi.Y > y) != (pj.Y > y) &&
                    x < (pj.X - pi.X) * (y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                    inside = !inside;
            }

            return inside;
        }

        public static double DistToSeg(double px, double py, LayPt a, LayPt b)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y;
            double wx = px - a.X, wy = py - a.Y;
            double len2 = vx * vx + vy * vy;
            // A zero-length segment clamps to its first endpoint instead of dividing by nought.
            double t = len2 <= 1e-18 ? 0 : (wx * vx + wy * vy) / len2;
            if (t < 0)
                t = 0;

            if (t > 1)
                t = 1;

            double dx = px - (a.X + t * vx), dy = py - (a.Y + t * vy);
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Points along a bulged segment, the endpoints excluded (AutoCAD's rule).</summary>
        public static List<LayPt> Arc(LayPt a, LayPt b, double bulge)
        {
            var result = new List<LayPt>();
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double chord = Math.Sqrt(dx * dx + dy * dy);
            if (Math.Abs(bulge) < 1e-9 || chord < 1e-12)
                return result;

            // The bulge is the tangent of a quarter of the included angle, so a bulge of 1 sweeps
            // a half circle; a negative bulge sweeps clockwise.
            double theta = 4 * Math.Atan(bulge);
            // Signed offset of the centre from the chord midpoint, as a share of the chord, taken
            // along the chord's left normal.
            double h = (1 - bulge * bulge) / (4 * bulge);
            double cx = a.X + dx / 2.0 - dy * h;
            double cy = a.Y + dy / 2.0 + dx * h;
            double r = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy));
            double a0 = Math.Atan2(a.Y - cy, a.X - cx);
            // About one point per 7.5 degrees and never fewer than 4 steps; a half circle gives 24
            // steps and 23 inner points.
            int steps = Math.Max(4, (int)Math.Ceiling(Math.Abs(theta) / (Math.PI / 24)));
            for (int k = 1; k < steps; k++)
            {
                double a1 = a0 + theta * k / steps;
                result.Add(new LayPt(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1)));
            }

            return result;
        }

        /// <summary>
        /// The edge a row line follows: the longest run of outer edges whose
        /// joins turn no more than a degree. Clear means it spans at least
        /// ClearEdgeShare of the whole perimeter; then rows follow it.
        /// Nothing clear gives the U.C.S angle instead.
        /// </summary>
        public static RowFrame LongEdge(IList<LayPt> outer, double ucsAngle)
        {
            var result = new RowFrame { Angle = ucsAngle, Clear = false };
            int n = outer == null ? 0 : outer.Count;
            if (n < 3)
                return result;

            double perimeter = Perimeter(outer);
            // Walking from a real corner keeps a straight run that wraps past the first vertex in
            // one piece; with no corner at all the walk starts at 0.
            int start = 0;
            for (int i = 0; i < n; i++)
                if (Turn(outer, i) > 1.0) { start = i; break; }

            double best = 0;
            var bestA = outer[0];
            var bestB = outer[1];
            for (int s = 0; s < n;)
            {
                int i0 = (start + s) % n;
                var a = outer[i0];
                var b = outer[(i0 + 1) % n];
                int e = s + 1;
                // Vertices turning a degree or less are absorbed into the run, so a run is
                // measured as the chord from its first to its last point.
                while (e < n && Turn(outer, (start + e) % n) <= 1.0)
                {
                    b = outer[(start + e + 1) % n];
                    e++;
                }

                double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // The small margin keeps the earlier run when two are of equal length.
                if (len > best + 1e-9)
                {
                    best = len;
                    bestA = a;
                    bestB = b;
                }

                s = e;
            }

            // On a 100 by 10 rectangle the perimeter is 220 and the long side 100, well over 15
            // percent, so rows follow it.
            if (perimeter <= 0 || best < ClearEdgeShare * perimeter)
                return result;

            result.Clear = true;
            result.EdgeLength = best;
            result.Angle = Math.Atan2(bestB.Y - bestA.Y, bestB.X - bestA.X);
            result.Origin = bestA;
            // Rows step to the left of the edge for an anticlockwise outline and to the right for
            // a clockwise one, in both cases into the area.
            result.Side = SignedArea(outer) >= 0 ? 1 : -1;
            return result;
        }

        private static double Turn(IList<LayPt> p, int k)
        {
            int n = p.Count;
            var a = p[(k - 1 + n) % n];
            var b = p[k];
            var c = p[(k + 1) % n];
            double h1 = Math.Atan2(b.Y - a.Y, b.X - a.X);
            double h2 = Math.Atan2(c.Y - b.Y, c.X - b.X);
            // Heading change folded to 0..180 degrees, whichever way the corner turns.
            double d = Math.Abs(h2 - h1) * 180.0 / Math.PI;
            if (d > 180.0)
                d = 360.0 - d;
            return d;
        }

        /// <summary>Rows along a given line, running to the side the area's centre lies on.</summary>
        public static RowFrame AlongLine(LayPt a, LayPt b, FillArea area)
        {
            var f = new RowFrame
            {
                Angle = Math.Atan2(b.Y - a.Y, b.X - a.X),
                Origin = a,
                Clear = true,
                EdgeLength = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)),
            };
            double x0, y0, x1, y1;
            area.Bounds(out x0, out y0, out x1, out y1);
            double cx = (x0 + x1) / 2.0, cy = (y0 + y1) / 2.0;
            // Positive when the bounding-box centre lies left of the line, so rows grow toward it.
            double cross = Math.Cos(f.Angle) * (cy - a.Y) - Math.Sin(f.Angle) * (cx - a.X);
            f.Side = cross >= 0 ? 1 : -1;
            return f;
        }

        public static RowFrame Ucs(double ucsAngle, FillArea area)
        {
            double x0, y0, x1, y1;
            area.Bounds(out x0, out y0, out x1, out y1);
            return new RowFrame
            {
                Angle = ucsAngle,
                Origin = new LayPt(x0, y0),
                Side = 1,
                Clear = true,
            };
        }

        /// <summary>
        /// Rows under the frame's angle, starting at the frame's origin and
        /// running to its Side (1 or -1). The rows cover the area's extent
        /// along and across the angle, padded by one row each way.
        /// Triangular shifts alternate rows half a spacing and spaces the
        /// rows by the triangle height.
        ///
        /// A setback greater than zero keeps the grid off the outer edge and
        /// every inner boundary, measured by the distance to the nearest
        /// boundary.
        ///
        /// Natural ignores the grid and the frame and lays a Natural field.
        /// </summary>
        public static List<LayPt> Lay(FillArea area, double spacing, double setback,
            FillGrid grid, RowFrame f, int seed, out bool truncated)
        {
            truncated = false;
            var points = new List<LayPt>();
            if (area == null || area.Outers.Count == 0 || !(spacing > 0))
                return points;

            if (grid == FillGrid.Natural)
                return Natural(area, spacing, setback, seed, out truncated);

            if (setback < 0)
                setback = 0;

            // Each vertex is projected into the frame: s along the row angle and r across it, r
            // flipped by Side so it grows away from the origin into the area.
            double a = Math.Cos(f.Angle), b = Math.Sin(f.Angle);
            int sign = f.Side < 0 ? -1 : 1;
            double minS = double.MaxValue, maxS = double.MinValue;
            double minR = double.MaxValue, maxR = double.MinValue;
            foreach (var outer in area.Outers)
            {
                foreach (var pt in outer)
                {
                    double dx = pt.X - f.Origin.X, dy = pt.Y - f.Origin.Y;
                    double s = dx * a + dy * b;
                    double r = sign * (-dx * b + dy * a);
                    if (s < minS)
                        minS = s;
                    if (s > maxS)
                        maxS = s;
                    if (r < minR)
                        minR = r;
                    if (r > maxR)
                        maxR = r;
                }
            }

            bool triangular = grid == FillGrid.Triangular;
            double along = spacing;
            // Triangle height: the rows sit sqrt(3)/2 of the spacing apart, 0.866 at a spacing of
            // 1.
            double across = triangular ? spacing * 0.86602540378 : spacing;
            // The row range starts at the setback and is padded by a row on each side so that edge
            // rows are not lost to rounding.
            int rMin = (int)Math.Floor((minR - setback) / across) - 1;
            int rMax = (int)Math.Ceiling((maxR - setback) / across) + 1;
            long tried = 0;
            for (int k = rMin; k <= rMax; k++)
            {
                double r = setback + k * across;
                // Odd rows are shifted half a spacing, and this works for negative k as well since
                // the low bit is set.
                double shift = triangular && (k & 1) != 0 ? spacing / 2.0 : 0.0;
                int sMin = (int)Math.Floor((minS - setback - shift) / along) - 1;
                int sMax = (int)Math.Ceiling((maxS - setback - shift) / along) + 1;
                for (int j = sMin; j <= sMax; j++)
                {
                    double s = setback + shift + j * along;
                    double x = f.Origin.X + s * a - sign * r * b;
                    double y = f.Origin.Y + s * b + sign * r * a;
                    // This caps grid cells visited, apart from the Limit on points kept, so a vast
                    // extent with a tiny spacing still returns.
                    if (++tried > 800000)
                    {
                        truncated = true;
                        return points;
                    }

                    if (!area.Inside(x, y))
                        continue;

                    // The tolerance, scaled by the spacing, keeps points that sit exactly on the
                    // setback line despite rounding.
                    if (setback > 0 && area.EdgeDistance(x, y) < setback - 1e-9 * Math.Max(1, spacing))
                        continue;

                    points.Add(new LayPt(x, y));
                    if (points.Count >= Limit)
                    {
                        truncated = true;
                        return points;
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// A pseudo-random, self-avoiding field: Bridson's Poisson-disc
        /// sampling, the nearest positions no closer than NaturalNear of the
        /// spacing, none nearer than the setback to any boundary. Truncated
        /// when the search grid would be too large. Deterministic for a seed.
        /// </summary>
        public static List<LayPt> Natural(FillArea area, double spacing, double setback,
            int seed, out bool truncated)
        {
            truncated = false;
            var pts = new List<LayPt>();
            double r = NaturalNear * spacing;
            if (!(r > 0))
                return pts;

            double minx, miny, maxx, maxy;
            area.Bounds(out minx, out miny, out maxx, out maxy);
            // A cell diagonal equal to r means each cell can hold at most one point, so one index
            // per cell is enough.
            double cell = r / Math.Sqrt(2.0);
            int gw = Math.Max(1, (int)Math.Ceiling((maxx - minx) / cell) + 1);
            int gh = Math.Max(1, (int)Math.Ceiling((maxy - miny) / cell) + 1);
            // Above 8 million cells the grid is not built and the result is empty and marked
            // truncated.
            if ((long)gw * gh > 8000000)
            {
                truncated = true;
                return pts;
            }

            const int Tries = 30;

            var grid = new int[gw * gh];
            for (int i = 0; i < grid.Length; i++)
                grid[i] = -1;

            var rnd = new Random(seed);
            var active = new List<int>();
            Func<double, double, bool> fits = (x, y) =>
            {
                if (x < minx || y < miny || x > maxx || y > maxy || !area.Inside(x, y))
                    return false;

                if (setback > 0 && area.EdgeDistance(x, y) < setback)
                    return false;

                int gx = (int)((x - minx) / cell), gy = (int)((y - miny) / cell);
                // Looking two cells out covers the whole radius r, since each cell is r/sqrt(2)
                // wide.
                for (int j = Math.Max(0, gy - 2); j <= Math.Min(gh - 1, gy + 2); j++)
                for (int i = Math.Max(0, gx - 2); i <= Math.Min(gw - 1, gx + 2); i++)
                {
                    int id = grid[j * gw + i];
                    if (id < 0)
                        continue;

                    double dx = pts[id].X - x, dy = pts[id].Y - y;
                    if (dx * dx + dy * dy < r * r)
                        return false;
                }

                return true;
            };
            Action<double, double> add = (x, y) =>
            {
                pts.Add(new LayPt(x, y));
                int id = pts.Count - 1;
                grid[(int)((y - miny) / cell) * gw + (int)((x - minx) / cell)] = id;
                active.Add(id);
            };

            // Fresh seeds keep being thrown so that separate parts of the area, which growth from
            // one seed cannot reach, also get filled; the loop stops after a number of failed
            // throws set by the grid size.
            int attempts = 0, maxAttempts = Math.Max(200, gw * gh / 4);
            while (attempts < maxAttempts && pts.Count < Limit)
            {
                double x = minx + rnd.NextDouble() * (maxx - minx);
                double y = miny + rnd.NextDouble() * (maxy - miny);
                if (!fits(x, y))
                {
                    attempts++;
                    continue;
                }

                add(x, y);
                while (active.Count > 0 && pts.Count < Limit)
                {
                    int ai = rnd.Next(active.Count);
                    var o = pts[active[ai]];
                    bool placed = false;
                    for (int t = 0; t < Tries; t++)
                    {
                        double ang = rnd.NextDouble() * Math.PI * 2;
                        // Candidates fall in the annulus between r and 2r around the active point.
                        double d = r * (1.0 + rnd.NextDouble());
                        double nx = o.X + d * Math.Cos(ang), ny = o.Y + d * Math.Sin(ang);
                        if (!fits(nx, ny))
                            continue;

                        add(nx, ny);
                        placed = true;
                        break;
                    }

                    // A point that fails all 30 tries is retired; the inner loop ends once none
                    // are left active.
                    if (!placed)
                        active.RemoveAt(ai);
                }
            }

            if (pts.Count >= Limit)
                truncated = true;

            return pts;
        }

        /// <summary>
        /// Keep the count: when the lay at the given spacing misses it, the
        /// spacing is sought by bisection between a fifth and three times
        /// itself; where that lays too many, those nearest the edge are
        /// dropped. Natural is laid as Triangular here.
        /// </summary>
        public static List<LayPt> KeepCount(FillArea area, int count, double spacing,
            double setbackShare, FillGrid grid, RowFrame f, int seed)
        {
            if (count <= 0 || area == null)
                return new List<LayPt>();

            // A grid is used because its count falls steadily as the spacing grows, which a seeded
            // random field does not promise.
            if (grid == FillGrid.Natural)
                grid = FillGrid.Triangular;

            Func<double, List<LayPt>> at = s =>
            {
                bool tr;
                return Lay(area, s, s * setbackShare, grid, f, seed, out tr);
            };

            double lo = spacing * 0.2, hi = spacing * 3.0;
            var best = at(spacing);
            if (best.Count != count)
            {
                // When even a fifth of the spacing lays too few, the densest lay is the nearest
                // reachable count.
                if (at(lo).Count < count)
                {
                    best = at(lo);
                }
                else
                {
                    // The count falls as the spacing grows; lo is held at a spacing that lays at
                    // least count, and 48 halvings shrink the interval below any useful size.
                    for (int i = 0; i < 48; i++)
                    {
                        double mid = (lo + hi) / 2.0;
                        if (at(mid).Count >= count)
                            lo = mid;
                        else
                            hi = mid;
                    }

                    best = at(lo);
                }
            }

            // The points furthest from an edge are kept, and ties are broken by coordinates so the
            // result is repeatable.
            if (best.Count > count)
                best = best.OrderByDescending(p => area.EdgeDistance(p.X, p.Y))
                    .ThenBy(p => p.X).ThenBy(p => p.Y).Take(count).ToList();

            return best;
        }

        /// <summary>
        /// Positions apportioned to the list's percentages, largest remainder
        /// first. When no percentage is above nought, every position goes to
        /// the first.
        /// </summary>
        public static int[] Shares(int n, IList<int> pcts)
        {
            int k = pcts == null ? 0 : pcts.Count;
            var got = new int[k];
            if (k == 0 || n <= 0)
                return got;

            // Negative percentages count as nought.
            double tot = pcts.Sum(p => Math.Max(0, p));
            if (tot <= 0)
            {
                got[0] = n;
                return got;
            }

            // For example, n = 10 with 50, 30, 20 gives 5, 3, 2 exactly; n = 10 with 1, 1, 1 gives
            // 3, 3, 3 and the spare one goes to the first.
            var raw = pcts.Select(p => n * Math.Max(0, p) / tot).ToArray();
            int given = 0;
            for (int i = 0; i < k; i++)
            {
                got[i] = (int)Math.Floor(raw[i] + 1e-9);
                given += got[i];
            }

            var order = Enumerable.Range(0, k)
                .OrderByDescending(i => Math.Round(raw[i] - got[i], 9))
                .ThenByDescending(i => pcts[i]).ThenBy(i => i).ToList();
            int t = 0;
            // The floors fall short of n by less than k, so each index gets at most one extra.
            while (given < n)
            {
                got[order[t]]++;
                given++;
                t = (t + 1) % k;
            }

            return got;
        }

        /// <summary>
        /// Which kind of plant each placed position carries. Bands run along
        /// the row angle; Drifts follows a seeded smooth field, so kinds gather
        /// in patches; Scattered takes the positions in a seeded pseudo-random
        /// order. The counts decide how many of each kind; any positions left
        /// over take the last kind.
        /// </summary>
        public static int[] Spread(IList<LayPt> spots, IList<int> counts, string spread,
            double rowAngle, int seed, double spacing)
        {
            int n = spots == null ? 0 : spots.Count;
            var kind = new int[n];
            if (n == 0 || counts == null || counts.Count == 0)
                return kind;

            var order = Enumerable.Range(0, n).ToList();
            string s = (spread ?? "drifts").ToLowerInvariant();
            if (s == "bands")
            {
                double a = Math.Cos(rowAngle), b = Math.Sin(rowAngle);
                // Sorting along the row angle, then across it, makes consecutive kinds form
                // stripes running across the rows.
                order = order.OrderBy(i => spots[i].X * a + spots[i].Y * b)
                    .ThenBy(i => -spots[i].X * b + spots[i].Y * a).ToList();
            }
            else if (s == "scattered")
            {
                var rnd = new Random(seed);
                // Fisher–Yates shuffle, repeatable for a given seed.
                for (int i = n - 1; i > 0; i--)
                {
                    int j = rnd.Next(i + 1);
                    int tmp = order[i];
                    order[i] = order[j];
                    order[j] = tmp;
                }
            }
            else
            {
                var rnd = new Random(seed);
                double px = rnd.NextDouble() * 6.283, py = rnd.NextDouble() * 6.283;
                double py2 = rnd.NextDouble() * 6.283;
                // Scales positions so the field's waves are a few spacings long, giving patches
                // several plants wide.
                double k = spacing > 0 ? 0.8 / spacing : 1.0;
                Func<LayPt, double> field = p =>
                {
                    double x = p.X * k, y = p.Y * k;
                    return Math.Sin(NaturalNear * x + px) * Math.Cos(0.85 * y + py)
                        + 0.55 * Math.Sin(0.42 * x + 0.65 * y + py2);
                };
                var fv = spots.Select(field).ToArray();
                // Sorting by a smooth field value groups nearby positions, so each kind takes one
                // band of the field, which shows as patches.
                order = order.OrderBy(i => fv[i]).ThenBy(i => i).ToList();
            }

            int o = 0;
            for (int c = 0; c < counts.Count; c++)
                for (int take = 0; take < counts[c] && o < n; take++)
                    kind[order[o++]] = c;

            while (o < n)
                kind[order[o++]] = counts.Count - 1;

            return kind;
        }

        /// <summary>
        /// Offsets around a centre for a group of plants. Ring puts them on a
        /// circle with the spacing between neighbours. Centred puts one at the
        /// centre and the rest on a circle of the spacing round it. Natural is
        /// a compact random group: points within a circle, none nearer than
        /// ClumpNear of the spacing, the circle widened when they do not fit,
        /// then centred on their mean. The seed sets the rotation and the
        /// random placing.
        /// </summary>
        public static List<LayPt> Clump(int n, double s, string shape, int seed)
        {
            var pts = new List<LayPt>();
            if (n <= 0 || !(s > 0))
                return pts;

            if (n == 1)
            {
                pts.Add(new LayPt(0, 0));
                return pts;
            }

            var rnd = new Random(seed);
            double rot = rnd.NextDouble() * Math.PI * 2;
            string k = (shape ?? "natural").ToLowerInvariant();
            bool ring = k == "ring";

            if (ring)
            {
                // Chord formula: with n points on the circle, neighbours are exactly s apart, so 6
                // points give a radius equal to s.
                double rad = s / (2.0 * Math.Sin(Math.PI / n));
                for (int i = 0; i < n; i++)
                    pts.Add(new LayPt(rad * Math.Cos(rot + i * 2 * Math.PI / n),
                        rad * Math.Sin(rot + i * 2 * Math.PI / n)));

                return pts;
            }

            if (k == "centred")
            {
                pts.Add(new LayPt(0, 0));
                for (int i = 0; i < n - 1; i++)
                    pts.Add(new LayPt(s * Math.Cos(rot + i * 2 * Math.PI / (n - 1)),
                        s * Math.Sin(rot + i * 2 * Math.PI / (n - 1))));

                return pts;
            }

            // Starting radius grows with the square root of n so the disc area grows with the
            // plant count: 4 plants at spacing 1 start at 1.05.
            double minDist = s * Math.Sqrt(n) / 2.0 * ClumpRoom;
            for (int attempt = 0; attempt < 40; attempt++)
            {
                pts.Clear();
                int tries = 0;
                while (pts.Count < n && tries < 5000)
                {
                    tries++;
                    double a = rnd.NextDouble() * Math.PI * 2;
                    // The square root gives points an even spread over the disc area instead of
                    // crowding them at the centre.
                    double u = minDist * Math.Sqrt(rnd.NextDouble());
                    double x = u * Math.Cos(a), y = u * Math.Sin(a);
                    bool ok = true;
                    foreach (var o in pts)
                        if ((o.X - x) * (o.X - x) + (o.Y - y) * (o.Y - y) < ClumpNear * s * ClumpNear * s)
                        {
                            ok = false;
                            break;
                        }

                    if (ok)
                        pts.Add(new LayPt(x, y));
                }

                // After 40 failed widenings the last attempt's points are kept, which may be fewer
                // than n.
                if (pts.Count == n)
                    break;

                minDist *= ClumpRoom;
            }

            // The group is recentred on its mean, so the offsets sum to zero.
            var cx = pts.Average(p => p.X);
            var cy = pts.Average(p => p.Y);
            return pts.Select(p => new LayPt(p.X - cx, p.Y - cy)).ToList();
        }

        /// <summary>The clump's width: twice its reach from the middle, plus the spread.</summary>
        public static double Footprint(IList<LayPt> pts, double spread)
        {
            if (pts == null || pts.Count == 0)
                return 0;

            double cx = pts.Average(p => p.X), cy = pts.Average(p => p.Y);
            double d = 0;
            foreach (var p in pts)
                d = Math.Max(d, Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy)));
            // Two plants 1 apart with a spread of 0.5 give 0.5 * 2 + 0.5 = 1.5.
            return d * 2.0 + spread;
        }

        /// <summary>The smallest distance between two of the points; 0 when there are fewer than two.</summary>
        public static double Nearest(IList<LayPt> pts)
        {
            double min = double.MaxValue;
            // Every pair is compared, so the cost grows with the square of the count.
            for (int i = 0; i < pts.Count; i++)
                for (int j = i + 1; j < pts.Count; j++)
                    min = Math.Min(min, Math.Sqrt((pts[i].X - pts[j].X) * (pts[i].X - pts[j].X)
                        + (pts[i].Y - pts[j].Y) * (pts[i].Y - pts[j].Y)));
            return min == double.MaxValue ? 0 : min;
        }
    }
}
