/*
 * Finds, by geometry alone, where the loops of soft areas run within a tolerance of hard lines,
 * and turns that into measured readings, junction marks and a renumbering plan. Shared is the core
 * of it: Read sums its runs against each loop's perimeter, and Junctions places marks at the ends
 * of runs and at sharp corners inside them, with At, Snap, Covers and Add doing the placing and
 * the merging. JunctionFollow.Plan then matches those freshly found junctions against points
 * already marked, deciding which keep their numbers, which move, which are new and which are gone,
 * without touching a drawing. The same file holds a rotated setting-out grid, the settings for
 * what a drawing shows, and single-letter point kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SetOut
{
    /// <summary>
    /// Geometry for a soft area and the hard edges it runs along.
    /// </summary>
    public static class SetOutGeom
    {
        /// <summary>
        /// Turn, in degrees, above which a loop vertex counts as a corner.
        /// </summary>
        public const double CornerDeg = 20.0;

        /// <summary>
        /// Distance from p to segment AB, where t is the clamped fraction along AB. A zero-length
        /// segment measures to A.
        /// </summary>
        private static double Dist2Seg(LayPt p, LayPt a, LayPt b)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y;
            double n = vx * vx + vy * vy;
            double t = n < 1e-24 ? 0.0 : ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / n;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double dx = a.X + t * vx - p.X, dy = a.Y + t * vy - p.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

        /// <summary>
        /// Do segment AB and segment CD run within tol of each other? If so return the overlap
        /// as distances along AB. The closest point is found by a ternary search, then each end
        /// of the overlap by bisection.
        /// </summary>
        public static bool Near(LayPt a, LayPt b, LayPt c, LayPt d, double tol, out double t0, out double t1)
        {
            t0 = t1 = 0;
            // Here t is a distance along AB from 0 to L, not a fraction, so t0 and t1 come out in
            // drawing units.
            double L = (b - a).Length; if (L < 1e-12) return false;
            Func<double, LayPt> at = t => new LayPt(a.X + (b.X - a.X) * t / L, a.Y + (b.Y - a.Y) * t / L);
            Func<double, double> f = t => Dist2Seg(at(t), c, d);
            double lo = 0, hi = L;
            // The distance from a point moving straight along AB to a segment is convex in t, so
            // ternary search closes in on its minimum. It stops after 80 rounds or once the
            // bracket is under a thousandth of tol.
            for (int k = 0; k < 80 && hi - lo > tol * 1e-3; k++)
            {
                double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (f(m1) <= f(m2)) hi = m2; else lo = m1;
            }
            double m = (lo + hi) / 2;
            // If even the closest approach is farther than tol, the segments do not run together.
            if (f(m) > tol) return false;
            double e0 = 0, e1 = m;
            // The entry point is found by bisection between 0 and the closest point, and the exit
            // between it and L; an end already within tol is taken as is. Example: AB
            // (0,0)-(10,0), CD (2,0.05)-(6,0.05) and tol 0.1 give t0 ≈ 1.913 and t1 ≈ 6.087, where
            // the distance to CD's ends reaches 0.1.
            if (f(0) <= tol) t0 = 0;
            else for (int k = 0; k < 60; k++) { double t = (e0 + e1) / 2; if (f(t) <= tol) e1 = t; else e0 = t; t0 = e1; }
            double s0 = m, s1 = L;
            if (f(L) <= tol) t1 = L;
            else for (int k = 0; k < 60; k++) { double t = (s0 + s1) / 2; if (f(t) <= tol) s0 = t; else s1 = t; t1 = s0; }
            // A mere touch, where entry and exit coincide, is not an overlap.
            return t1 > t0;
        }

        private static IEnumerable<KeyValuePair<LayPt, LayPt>> Segs(HardLine h)
        {
            if (h == null || h.Pts == null || h.Pts.Count < 2) yield break;
            int n = h.Pts.Count;
            for (int i = 0; i < n - 1; i++) yield return new KeyValuePair<LayPt, LayPt>(h.Pts[i], h.Pts[i + 1]);
            // The closing segment is added only for a closed line of three or more points; with
            // two it would retrace the first.
            if (h.Closed && n > 2) yield return new KeyValuePair<LayPt, LayPt>(h.Pts[n - 1], h.Pts[0]);
        }

        private static void Bounds(IList<LayPt> l, out double x0, out double y0, out double x1, out double y1)
        {
            // An empty list leaves the box inverted, running from MaxValue to MinValue.
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            foreach (var p in l) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
        }

        /// <summary>
        /// Where the soft loop runs alongside a hard line, and how long for - found by geometry,
        /// not by reading layers. Runs are given as distances round the loop; a run across the
        /// loop's start is joined into one.
        /// </summary>
        public static List<SharedRun> Shared(IList<LayPt> loop, IList<HardLine> hard, double tol, int loopIndex = 0)
        {
            var runs = new List<SharedRun>();
            // !(tol > 0) also rejects NaN, and a loop needs three points to enclose anything.
            if (loop == null || loop.Count < 3 || hard == null || hard.Count == 0 || !(tol > 0)) return runs;
            double lx0, ly0, lx1, ly1; Bounds(loop, out lx0, out ly0, out lx1, out ly1);
            // Coarse filter: keep only hard lines whose bounding box comes within tol of the
            // loop's box.
            var nearby = hard.Where(h =>
            {
                if (h == null || h.Pts == null || h.Pts.Count < 2) return false;
                double hx0, hy0, hx1, hy1; Bounds(h.Pts, out hx0, out hy0, out hx1, out hy1);
                return !(hx1 < lx0 - tol || lx1 < hx0 - tol || hy1 < ly0 - tol || ly1 < hy0 - tol);
            }).ToList();
            if (nearby.Count == 0) return runs;
            double total = 0;
            var hot = new List<SharedRun>();
            int nl = loop.Count;
            double off = 0;
            // Each edge, the closing one included, is tested against every nearby hard segment.
            // off is the distance round the loop to the edge's start, so overlaps become distances
            // round the loop.
            for (int i = 0; i < nl; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % nl];
                var dv = b - a; double oL = dv.Length;
                if (oL < 1e-12) continue;
                double qx0 = Math.Min(a.X, b.X) - tol, qx1 = Math.Max(a.X, b.X) + tol,
                       qy0 = Math.Min(a.Y, b.Y) - tol, qy1 = Math.Max(a.Y, b.Y) + tol;
                foreach (var hl in nearby)
                    foreach (var s in Segs(hl))
                    {
                        var c = s.Key; var d = s.Value;
                        // A per-edge box, grown by tol, skips hard segments that cannot be near
                        // this edge before the costlier Near is called.
                        if (Math.Max(c.X, d.X) < qx0 || Math.Min(c.X, d.X) > qx1 ||
                            Math.Max(c.Y, d.Y) < qy0 || Math.Min(c.Y, d.Y) > qy1) continue;
                        double u0, u1;
                        if (Near(a, b, c, d, tol, out u0, out u1))
                            hot.Add(new SharedRun { Loop = loopIndex, From = off + u0, To = off + u1, Hard = hl.Key ?? "" });
                    }
                off += oL;
                total += oL;
            }
            double total2 = total;
            if (hot.Count == 0) return runs;

            // Sorted by start, pieces that overlap or nearly touch (within tol) merge into one
            // run, while byHard totals how much of that run each hard line gave.
            hot.Sort((x, y) => x.From.CompareTo(y.From));
            SharedRun cur = null;
            var byHard = new Dictionary<string, double>(StringComparer.Ordinal);
            Action take = () =>
            {
                if (cur == null) return;
                // A merged run takes the hard line it runs along furthest.
                cur.Hard = byHard.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).First().Key;
                runs.Add(cur); byHard.Clear();
            };
            foreach (var r in hot)
            {
                if (cur != null && r.From <= cur.To + tol) { cur.To = Math.Max(cur.To, r.To); }
                else { take(); cur = new SharedRun { Loop = loopIndex, From = r.From, To = r.To }; }
                double prev; byHard.TryGetValue(r.Hard, out prev);
                byHard[r.Hard] = prev + (r.To - r.From);
            }
            take();
            // A run touching the loop's start and another reaching its end are one run across the
            // start: the last is folded into the first, whose From goes negative. Example: on a
            // perimeter of 40, runs 0–5 and 32–40 become one run from -8 to 5, length 13, keeping
            // the first run's hard line.
            if (runs.Count > 1 && runs[0].From <= tol && runs[runs.Count - 1].To >= total2 - tol)
            {
                var tail = runs[runs.Count - 1];
                runs[0].From = tail.From - total2;
                runs.RemoveAt(runs.Count - 1);
            }
            // A run spanning nearly the whole loop is set to exactly 0 to the perimeter.
            foreach (var r in runs) if (r.Length >= total2 - tol) { r.From = 0; r.To = total2; }
            // Runs no longer than tol are dropped.
            var blurred = runs.Where(r => r.Length > tol).ToList();
            return blurred;
        }

        /// <summary>
        /// The point a given distance round a loop.
        /// </summary>
        public static LayPt At(IList<LayPt> loop, double dist)
        {
            // Distance is taken modulo the perimeter, negatives included, so -8 on a loop of 40 is
            // the point 32 round. A loop of zero length returns its first point.
            int n = loop.Count; double total = 0;
            for (int i = 0; i < n; i++) total += (loop[(i + 1) % n] - loop[i]).Length;
            if (total <= 0) return loop[0];
            double d = dist % total; if (d < 0) d += total;
            for (int i = 0; i < n; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % n];
                double L = (b - a).Length;
                // The last edge takes any remainder left by rounding, and t is capped at 1.
                if (d <= L || i == n - 1) { double t = L < 1e-12 ? 0 : Math.Min(1, d / L); return new LayPt(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t); }
                d -= L;
            }
            return loop[0];
        }

        public static double Perimeter(IList<LayPt> loop)
        {
            // Includes the closing edge from the last point back to the first.
            double p = 0; if (loop == null) return 0;
            for (int i = 0; i < loop.Count; i++) p += (loop[(i + 1) % loop.Count] - loop[i]).Length;
            return p;
        }

        public static EdgeReading Read(SoftArea soft, IList<HardLine> hard, double tol)
        {
            // A null area gives an empty reading with an empty Soft key.
            var r = new EdgeReading { Soft = soft != null ? soft.Key : "" };
            if (soft == null) return r;
            for (int li = 0; li < soft.Loops.Count; li++)
            {
                var loop = soft.Loops[li];
                // Loops of fewer than three points add neither perimeter nor runs. Runs from every
                // loop go into one list and are told apart by their loop index.
                if (loop == null || loop.Count < 3) continue;
                r.Perimeter += Perimeter(loop);
                foreach (var s in Shared(loop, hard, tol, li)) { r.Runs.Add(s); r.Shared += s.Length; r.Hards.Add(s.Hard); }
            }
            return r;
        }

        /// <summary>
        /// What to mark round one soft area: both ends of each run along a hard line, and the
        /// loop's corners that fall within a run.
        /// </summary>
        public static List<Junction> Junctions(SoftArea soft, IList<HardLine> hard, double tol)
        {
            var output = new List<Junction>();
            if (soft == null) return output;
            for (int li = 0; li < soft.Loops.Count; li++)
            {
                var loop = soft.Loops[li];
                if (loop == null || loop.Count < 3) continue;
                double per = Perimeter(loop);
                var shared = Shared(loop, hard, tol, li);
                // Every vertex of every hard line, flattened so Snap can fall back on them.
                var allHard = (hard ?? new List<HardLine>()).Where(h => h != null && h.Pts != null).SelectMany(h => h.Pts).ToList();
                foreach (var r in shared)
                {
                    if (r.Length >= per - tol) continue; // the hard space runs all round it
                    // Each run end is found round the loop and snapped to a nearby vertex, so the
                    // mark sits on a real corner when one is close.
                    var pF = Snap(loop, allHard, At(loop, r.From), tol); var pT = Snap(loop, allHard, At(loop, r.To), tol);
                    Add(output, new Junction { X = pF.X, Y = pF.Y, Soft = soft.Key, Hard = r.Hard }, tol);
                    Add(output, new Junction { X = pT.X, Y = pT.Y, Soft = soft.Key, Hard = r.Hard }, tol);
                }
                // The corners: vertices turning more than CornerDeg that lie within a run.
                {
                    int n = loop.Count;
                    // Distance round the loop to each vertex, so a corner can be asked which run it fell in.
                    double acc = 0;
                    var dists = new double[n];
                    // dists[i] is the distance round the loop to vertex i, on the same scale as
                    // the run distances.
                    for (int i = 0; i < n; i++) { dists[i] = acc; acc += (loop[(i + 1) % n] - loop[i]).Length; }
                    for (int i = 0; i < n; i++)
                    {
                        var prev = loop[(i - 1 + n) % n]; var cur = loop[i]; var nxt = loop[(i + 1) % n];
                        var a = cur - prev; var b = nxt - cur;
                        if (a.Length < 1e-12 || b.Length < 1e-12) continue;
                        // Signed turn between the incoming and outgoing edges, from atan2(cross,
                        // dot). A square corner gives 90 degrees and a vertex the line runs
                        // straight through gives 0.
                        double turn = Math.Atan2(a.Cross(b), a.Dot(b));
                        if (Math.Abs(turn) * 180.0 / Math.PI <= CornerDeg) continue;
                        // A run covering the whole loop still matches here, so an area lying
                        // wholly on hard lines gets corner marks but no end marks.
                        var run = shared.FirstOrDefault(r => Covers(r, dists[i], per, tol));
                        if (run != null) Add(output, new Junction { X = cur.X, Y = cur.Y, Soft = soft.Key, Hard = run.Hard, Corner = true }, tol);
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Moves a point onto the nearest loop vertex within three tolerances, or failing that
        /// onto the nearest hard line vertex within that distance.
        /// </summary>
        private static LayPt Snap(IList<LayPt> loop, IList<LayPt> hardPts, LayPt p, double tol)
        {
            // Loop vertices are searched first. Only if none lies strictly closer than three
            // tolerances are hard-line vertices tried, within the distance left; if neither has
            // one, the point stays where it is.
            var best = p; double bd = 3 * tol;
            foreach (var q in loop) { double d = (q - p).Length; if (d <= bd) { bd = d; best = q; } }
            if (bd < 3 * tol) return best;
            foreach (var q in hardPts) { double d = (q - p).Length; if (d <= bd) { bd = d; best = q; } }
            return best;
        }

        /// <summary>
        /// Whether a run covers a distance round the loop, allowing for the loop's wrap.
        /// </summary>
        private static bool Covers(SharedRun r, double d, double per, double tol)
        {
            if (r.Length >= per - tol) return true;
            // Shifting d by one perimeter either way matches runs with a negative From. Example: a
            // run from -8 to 5 on a perimeter of 40 covers a vertex at 35, since 35 - 40 = -5.
            for (int k = -1; k <= 1; k++) { double dd = d + k * per; if (dd >= r.From - tol && dd <= r.To + tol) return true; }
            return false;
        }

        /// <summary>
        /// A junction within tol of one already listed merges into it.
        /// </summary>
        private static void Add(List<Junction> list, Junction j, double tol)
        {
            // Closeness is tested per axis, a square of side 2·tol. The earlier junction keeps its
            // position, areas and hard line, and takes on only the corner flag.
            foreach (var k in list)
                if (Math.Abs(k.X - j.X) <= tol && Math.Abs(k.Y - j.Y) <= tol)
                { k.Corner |= j.Corner; return; }
            list.Add(j);
        }

        public static List<Junction> AllJunctions(IList<SoftArea> soft, IList<HardLine> hard, double tol)
        {
            var output = new List<Junction>();
            if (soft == null) return output;
            // Merging happens only within each area, so two areas meeting the same hard line at
            // one spot give a junction each.
            foreach (var s in soft) output.AddRange(Junctions(s, hard, tol));
            return output;
        }
    }

    /// <summary>
    /// One junction point already marked: number, position, handle, and the areas it joins.
    /// </summary>
    public sealed class MarkedJunction
    {
        public int Number;
        public double X;
        public double Y;
        public string Handle = "";
        public string Soft = "";
        public string Hard = "";
    }

    /// <summary>
    /// What should happen to every junction point after the geometry moves, and nothing
    /// here touches a drawing.
    /// </summary>
    public sealed class JunctionPlan
    {
        /// <summary>
        /// Moves re-place existing marked points by handle, Makes are new points with freshly
        /// issued numbers, and Gone lists marked points that no found junction claimed.
        /// </summary>
        public readonly List<Move> Moves = new List<Move>();
        public readonly List<Make> Makes = new List<Make>();
        public readonly List<MarkedJunction> Gone = new List<MarkedJunction>();

        /// <summary>
        /// The highest number issued, never lower than the value passed to Plan.
        /// </summary>
        public int HighWater;

        public bool Nothing { get { return Moves.Count == 0 && Makes.Count == 0 && Gone.Count == 0; } }

        /// <summary>
        /// Lists only the groups that are not empty, joined by " · ". With nothing to do, it
        /// returns one fixed sentence.
        /// </summary>
        public string Words()
        {
            var parts = new List<string>();
            if (Makes.Count > 0) parts.Add(Makes.Count + " new junction point" + (Makes.Count == 1 ? "" : "s")
                                           + " (" + string.Join(", ", Makes.Select(m => m.Number.ToString()).ToArray()) + ")");
            if (Moves.Count > 0) parts.Add(Moves.Count + " moved with " + (Moves.Count == 1 ? "its area" : "their areas"));
            if (Gone.Count > 0) parts.Add(Gone.Count + " gone (" + string.Join(", ", Gone.Select(g => g.Number.ToString()).ToArray()) + ", never given again)");
            return parts.Count == 0 ? "every junction point stands where soft meets hard."
                                    : string.Join(" · ", parts.ToArray()) + ".";
        }

        public sealed class Move
        {
            public string Handle;
            public int Number;
            public double X;
            public double Y;
            public string Soft;
            public string Hard;
        }

        public sealed class Make
        {
            public int Number;
            public double X;
            public double Y;
            public string Soft;
            public string Hard;
        }
    }

    /// <summary>
    /// Keeps marked junction points' numbers with the junctions they belong to.
    /// </summary>
    public static class JunctionFollow
    {
        /// <summary>
        /// Work the plan out: every marked point is matched to the junction that should wear its
        /// number, junctions left without one get a new number, and unmatched points are gone.
        /// </summary>
        public static JunctionPlan Plan(IList<MarkedJunction> marked, IList<Junction> found, int highWater,
            IEnumerable<int> inUse, double tol)
        {
            var plan = new JunctionPlan { HighWater = highWater };
            var marks = new List<MarkedJunction>(marked ?? new List<MarkedJunction>());
            var foundList = new List<Junction>(found ?? new List<Junction>());
            var taken = new Dictionary<Junction, MarkedJunction>();

            Func<MarkedJunction, Junction, double> dist = (m, j) =>
                Math.Sqrt((m.X - j.X) * (m.X - j.X) + (m.Y - j.Y) * (m.Y - j.Y));

            // Closest pairs with the same areas get each other first.
            var pairs = new List<Tuple<double, MarkedJunction, Junction>>();
            foreach (var m in marks)
                foreach (var j in foundList)
                    if (string.Equals(m.Soft, j.Soft, StringComparison.Ordinal)
                        && string.Equals(m.Hard, j.Hard, StringComparison.Ordinal))
                        pairs.Add(Tuple.Create(dist(m, j), m, j));
            // Same-area pairs are taken greedily, nearest first and ties to the lower number, with
            // no distance limit. Each junction and each marked point is used once.
            foreach (var pr in pairs.OrderBy(x => x.Item1).ThenBy(x => x.Item2.Number))
                if (!taken.ContainsKey(pr.Item3) && !taken.ContainsValue(pr.Item2)) taken[pr.Item3] = pr.Item2;
            // Then any junction still unclaimed takes the nearest unclaimed point within
            // tolerance, whatever areas it came marked with.
            foreach (var j in foundList)
            {
                // Second pass, in found order: a leftover junction takes the nearest unclaimed
                // point within tol, even if its areas differ.
                if (taken.ContainsKey(j)) continue;
                var m = marks.Where(x => !taken.ContainsValue(x) && dist(x, j) <= tol)
                             .OrderBy(x => dist(x, j)).FirstOrDefault();
                if (m != null) taken[j] = m;
            }

            // The numbers already in use plus each one issued here, so successive new junctions do
            // not collide.
            var spoken = new List<int>(inUse ?? Enumerable.Empty<int>());
            int hw = highWater;
            foreach (var j in foundList)
            {
                MarkedJunction m;
                if (taken.TryGetValue(j, out m))
                {
                    // A matched point is listed only when it is farther than tol from its junction
                    // or its soft or hard key changed; otherwise it is left alone.
                    bool moved = dist(m, j) > tol;
                    bool previous = !string.Equals(m.Soft, j.Soft, StringComparison.Ordinal)
                                 || !string.Equals(m.Hard, j.Hard, StringComparison.Ordinal);
                    if (moved || previous)
                        plan.Moves.Add(new JunctionPlan.Move { Handle = m.Handle, Number = m.Number,
                            X = j.X, Y = j.Y, Soft = j.Soft, Hard = j.Hard });
                }
                else
                {
                    // A new number comes from SpNumbers.Next, given the running high-water mark
                    // and the growing in-use list, and hw then advances to it.
                    int n = SpNumbers.Next(hw, spoken);
                    spoken.Add(n); hw = n;
                    plan.Makes.Add(new JunctionPlan.Make { Number = n, X = j.X, Y = j.Y, Soft = j.Soft, Hard = j.Hard });
                }
            }
            // Any marked point that no junction claimed in either pass is gone.
            foreach (var m in marks)
                if (!taken.ContainsValue(m)) plan.Gone.Add(m);
            plan.HighWater = Math.Max(hw, highWater);
            return plan;
        }
    }

    /// <summary>
    /// A setting-out grid: an origin, a bearing and a pitch along each local axis.
    /// </summary>
    public sealed class FieldGrid
    {
        public double Ox, Oy;
        /// <summary>Direction of the grid's local u axis (v = u + 90), radians, anticlockwise from east.</summary>
        public double AngleRad;
        public double PitchAlong;   // metres along u
        public double PitchAcross;  // metres along v

        public FieldGrid() {}

        /// <summary>
        /// Rotates the offset from the origin by minus AngleRad. Example: with AngleRad π/2, a
        /// point 2 north of the origin reads u 2, v 0.
        /// </summary>
        public void Local(double x, double y, out double u, out double v)
        {
            double a = Math.Cos(AngleRad), b = Math.Sin(AngleRad);
            double dx = x - Ox, dy = y - Oy;
            u = dx * a + dy * b;
            v = -dx * b + dy * a;
        }

        /// <summary>
        /// The inverse of Local: u 2, v 0 at π/2 gives the point 2 north of the origin.
        /// </summary>
        public void World(double u, double v, out double x, out double y)
        {
            double a = Math.Cos(AngleRad), b = Math.Sin(AngleRad);
            x = Ox + u * a - v * b;
            y = Oy + u * b + v * a;
        }
        /// <summary>
        /// When false, Reading reports only the row.
        /// </summary>
        public bool Stack = true;
    }

    public static class SetOutGrid
    {
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The centre of the pit containing a point. Even tile counts centre on a grid corner, odd ones on a pit centre.
        /// </summary>
        public static void PitCentre(FieldGrid g, int pitTiles, double x, double y, out double cx, out double cy)
        {
            double u, v; g.Local(x, y, out u, out v);
            bool even = pitTiles % 2 == 0;
            // Example with pitch 0.6 and u 1.0: an even count gives round(1.667)·0.6 = 1.2, a grid
            // line, and an odd count gives (1 + 0.5)·0.6 = 0.9, a cell centre.
            double cu = even ? Math.Round(u / g.PitchAlong) * g.PitchAlong : (Math.Floor(u / g.PitchAlong) + 0.5) * g.PitchAlong;
            double cv = even ? Math.Round(v / g.PitchAcross) * g.PitchAcross : (Math.Floor(v / g.PitchAcross) + 0.5) * g.PitchAcross;
            g.World(cu, cv, out cx, out cy);
        }

        public static string Reading(FieldGrid g, double x, double y, double tol, string fieldName)
        {
            // !(> 0) also rejects NaN pitches, so the divisions below never divide by zero.
            if (g == null || !(g.PitchAlong > 0) || !(g.PitchAcross > 0)) return null;
            double u, v; g.Local(x, y, out u, out v);
            double iu = u / g.PitchAlong, iv = v / g.PitchAcross;
            // jointU means within tol of the nearest grid intersection on both axes. tileU means
            // within tol of the containing cell's centre on both axes.
            bool jointU = Math.Abs(u - Math.Round(iu) * g.PitchAlong) <= tol && Math.Abs(v - Math.Round(iv) * g.PitchAcross) <= tol;
            bool tileU = Math.Abs(u - (Math.Floor(iu) + 0.5) * g.PitchAlong) <= tol && Math.Abs(v - (Math.Floor(iv) + 0.5) * g.PitchAcross) <= tol;
            string name = string.IsNullOrEmpty(fieldName) ? "the field" : fieldName;
            // Rows count from 1: a v between 0 and one pitch is row 1.
            if (!g.Stack) return "On the " + name + " grid · row " + ((int)Math.Floor(iv) + 1).ToString(Inv);
            // A joint is checked before a tile centre. Joint indices are rounded and tile indices
            // are cells counted from 1. Example: pitch 0.6, tol 0.02, u 1.21 and v 0.59 each lie
            // 0.01 from joint (2, 1), so the reading is "2 along, 1 across · a joint crossing".
            if (jointU) return "On the " + name + " grid · " + Count(Math.Round(iu)) + " along, " + Count(Math.Round(iv)) + " across · a joint crossing";
            if (tileU) return "On the " + name + " grid · " + Count(Math.Floor(iu) + 1) + " along, " + Count(Math.Floor(iv) + 1) + " across · a tile centre";
            return "In the " + name + " · off its grid";
        }

        /// <summary>
        /// Takes the absolute value, truncated, so positions either side of the origin read the
        /// same count.
        /// </summary>
        private static string Count(double n) { return ((long)Math.Abs(n)).ToString(Inv); }
    }

    public static class Shows
    {
        public const string Line = "This Drawing Shows";
        public const SetOutShows Default = SetOutShows.Both;

        public const string TableOnlyTitle = "Show the Table Only";
        public const string TableOnlyAct = "Take the Tags Off";
        public const string TableOnlyKeep = "Keep the Tags";
        public const string KeptLine = "Kept — the coordinate tags stay; nothing changed.";
        public const string NothingChosenLine = "No coordinate system chosen — nothing changed.";

        public static string Encode(SetOutShows s)
        {
            // Writes the enum name. A zero value encodes as empty text, which Parse reads back as
            // None.
            return s != 0 ? s.ToString() : "";
        }

        public static SetOutShows Parse(string s)
        {
            // Case and surrounding spaces are ignored. Anything unrecognised, empty text included,
            // is None.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "tags": return SetOutShows.Tags;
                case "table": return SetOutShows.Table;
                case "both": return SetOutShows.Both;
                default: return SetOutShows.None;
            }
        }

        /// <summary>
        /// Both counts as showing tags and also as showing the table.
        /// </summary>
        public static bool HasTags(SetOutShows s) { return s == SetOutShows.Tags || s == SetOutShows.Both; }

        public static bool HasTable(SetOutShows s) { return s == SetOutShows.Table || s == SetOutShows.Both; }

        public static string TableOnlyQuestion(int tagsOn)
        {
            return "Table only: the " + tagsOn + " coordinate tag" + (tagsOn == 1 ? "" : "s")
                + " on setting-out points come off (the table lists them).";
        }

        public static string Switched(SetOutShows to, int dropped, bool tagsFollow)
        {
            return "This Drawing Shows: " + to
                + (dropped > 0 ? " · " + dropped + " coordinate tag" + (dropped == 1 ? "" : "s") + " taken off" : "")
                + (tagsFollow ? " — the points without a tag get theirs; one Ctrl+Z takes the whole act back."
                              : " — one Ctrl+Z takes it back.");
        }

        /// <summary>
        /// The three options offered; None is not among them.
        /// </summary>
        public static readonly SetOutShows[] Choices = new[]
        {
            SetOutShows.Tags, SetOutShows.Table, SetOutShows.Both
        };
    }

    public static class PointKinds
    {
        public const char Thing = 'T';

        public const char Adopted = 'A';

        public const char Junction = 'J';

        public const char Spot = 'S';

        public const char Marker = 'M';

        public const char Centre = 'C';
        public const char RunPoint = 'R';

        /// <summary>
        /// True for J, S, C and R; T, A and M give false.
        /// </summary>
        public static bool OwnNumber(char k)
        {
            return k == Junction || k == Spot || k == Centre || k == RunPoint;
        }
    }
}
