using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>Where the bed is in flower, month by month.</summary>
    public static class InFlower
    {
        public static readonly string[] Short = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        public static readonly string[] Letter = { "J", "F", "M", "A", "M", "J", "J", "A", "S", "O", "N", "D" };
        public static readonly string[] Long = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };

        public static int[] Counts(IEnumerable<Bloomer> plants)
        {
            var c = new int[12];
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in plants ?? System.Linq.Enumerable.Empty<Bloomer>())
            {
                // Plants without bloom months are skipped before their name is recorded, so a
                // later entry with the same name and months still counts.
                if (p == null || p.Months == null || p.Months.Count == 0) continue;
                // A name counts only once, compared without regard to case, so two entries for the
                // same plant do not double a month. Unnamed plants are never deduplicated.
                if (!string.IsNullOrEmpty(p.Name) && !seen.Add(p.Name)) continue;
                // Months outside 1..12 are dropped without notice, and a month listed twice on one
                // plant counts twice.
                foreach (var m in p.Months) if (m >= 1 && m <= 12) c[m - 1]++;
            }
            return c;
        }

        /// <summary>The months with nothing in flower, 1..12, starting from the first empty month that follows a month
        /// with something in flower, so a gap across the year end reads in one run.</summary>
        public static List<int> Empty(int[] counts)
        {
            var empty = new List<int>();
            // Anything but exactly twelve counts gives an empty list, which callers cannot tell
            // apart from a year with no gaps.
            if (counts == null || counts.Length != 12) return empty;
            // With nothing in flower anywhere there is no flowering month to start after, so all
            // twelve months come back in calendar order.
            if (counts.All(n => n == 0)) return Enumerable.Range(1, 12).ToList();
            int start = 0;
            for (int i = 0; i < 12; i++)
                if (counts[i] == 0 && counts[(i + 11) % 12] > 0) { start = i; break; }
            for (int k = 0; k < 12; k++)
            {
                int i = (start + k) % 12;
                if (counts[i] == 0) empty.Add(i + 1);
            }
            return empty;
        }

        public static string Words(int[] counts, bool bed)
        {
            // null means there is nothing to say, either because no counts were given or because
            // no plant has bloom months.
            if (counts == null || counts.All(n => n == 0)) return null;
            var empty = Empty(counts);
            if (empty.Count == 0) return "Every month lit: " + (bed ? "the bed flowers all year" : "something flowers all year");
            return string.Join(", ", empty.Select(m => Short[m - 1]).ToArray()) + ": nothing in flower";
        }

        public static string ProjectWords(int[] counts)
        {
            if (counts == null || counts.All(n => n == 0))
                return "No plant on the project has its bloom months on its card yet.";
            // On a tie, IndexOf picks the earliest month with the highest count. For counts
            // peaking at 5 in both June and July, June is named.
            int best = counts.Max(), at = Array.IndexOf(counts, best);
            var empty = Empty(counts);
            string gap = empty.Count == 0 ? "Every month has something in flower"
                : "Nothing in flower in " + string.Join(", ", empty.Select(m => Short[m - 1]).ToArray());
            return gap + "; " + Long[at] + " has the most (" + best.ToString(System.Globalization.CultureInfo.InvariantCulture) + (best == 1 ? " plant" : " plants") + ").";
        }

        /// <summary>One cell of the year strip: a count, or the month's letter when nothing is in flower.</summary>
        public static string Cell(int[] counts, int month)
        {
            int n = counts[month - 1];
            return n > 0 ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : Letter[month - 1];
        }
    }

    /// <summary>One plant already in the plan: where it is, its radius, and what it is.</summary>
    public sealed class ThereNow
    {
        public double X, Y, R;
        public string Name = "", Lib = "", Shelf = "", Handle = "";

        public ThereNow() { }
        public ThereNow(double x, double y, double r, string name, string lib, string shelf)
        { X = x; Y = y; R = r; Name = name ?? ""; Lib = lib ?? ""; Shelf = shelf ?? ""; }
    }

    /// <summary>One point that sits too close: which spot, what it is near, and by how much.</summary>
    public sealed class Clash
    {
        public int Index;
        public double X, Y;
        public ThereNow With;
        public double Dist;
        public double Keep;
        /// <summary>Whether the amount to leave is the rule's own number (else the smaller of the two radii).</summary>
        public bool FromList;

        public Clash() { }
    }

    /// <summary>The piece being placed: its name, library, shelf and radius.</summary>
    public sealed class NewPiece
    {
        public double R;
        public string Name = "", Lib = "", Shelf = "";

        public NewPiece() { }
        public NewPiece(string name, string lib, string shelf, double r)
        { Name = name ?? ""; Lib = lib ?? ""; Shelf = shelf ?? ""; R = r; }
    }

    /// <summary>The keep-clear rule, applied in both directions.</summary>
    public static class KeepClear
    {
        /// <summary>The amount to leave between two plants, in mm. (`otherLib`, `otherShelf` name the thing already there.)</summary>
        public delegate double Rule(string lib, string shelf, string otherLib, string otherShelf);

        /// <summary>What a clash calls the thing kept from: its library and shelf.</summary>
        public static string What(string otherLib, string otherShelf) => "from " + otherLib + " " + otherShelf;

        /// <summary>The larger of the rule's two readings for the pair, either way round, never below 0.</summary>
        public static double PairMm(Rule rule, string lib, string shelf, string oLib, string oShelf)
        {
            if (rule == null) return 0;
            double a = 0, b = 0;
            try { a = rule(lib, shelf, oLib, oShelf); } catch { a = 0; }
            try { b = rule(oLib, oShelf, lib, shelf); } catch { b = 0; }
            // The rule is asked both ways round and the larger answer wins, so the clearance does
            // not depend on which plant is new. A rule that throws, or returns a negative, counts
            // as 0 for that direction.
            return Math.Max(Math.Max(0, a), Math.Max(0, b));
        }

        /// <summary>Which of the spots sit closer than they should to a plant already there, and the worst one for each
        /// spot. The rule's number is in mm and is carried to drawing units by <c>mmPerUnit</c>; where the rule gives
        /// nothing, the smaller of the two radii is kept instead.</summary>
        public static List<Clash> Find(IList<double[]> spots, NewPiece piece, IList<ThereNow> there,
                                       Rule rule, double mmPerUnit)
        {
            var clashes = new List<Clash>();
            if (spots == null || spots.Count == 0 || there == null || there.Count == 0 || piece == null) return clashes;
            // A non-positive or NaN scale falls back to 1, which reads rule numbers as drawing
            // units.
            if (!(mmPerUnit > 0)) mmPerUnit = 1;

            // Clearances are cached per library and shelf pair for this call, so the rule runs at
            // most once per kind of existing plant. Keys ignore case.
            var keepByKind = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            Func<ThereNow, double> keepOf = t =>
            {
                string key = t.Lib + "|" + t.Shelf;
                double m;
                if (!keepByKind.TryGetValue(key, out m))
                {
                    m = PairMm(rule, piece.Lib, piece.Shelf, t.Lib, t.Shelf);
                    keepByKind[key] = m;
                }
                return m;
            };

            // Size the grid cells by the largest distance to keep between the piece and anything there.
            double reach = 0;
            // Each cell must be at least as wide as the largest clearance in drawing units. That
            // way the 3 by 3 block of cells around a spot holds every plant that could be within
            // reach of it.
            foreach (var t in there)
                reach = Math.Max(reach, Math.Max(keepOf(t) / mmPerUnit,
                                                 Math.Min(Math.Max(0, piece.R), Math.Max(0, t.R))));
            // With no clearance and no radius anywhere nothing can clash, and a zero cell size
            // would break the grid.
            if (!(reach > 0)) return clashes;
            var grid = new Grid(there, reach);

            for (int i = 0; i < spots.Count; i++)
            {
                var p = spots[i];
                if (p == null || p.Length < 2) continue;
                Clash worst = null; double worstOver = 0;
                foreach (var t in grid.Near(p[0], p[1]))
                {
                    double keepMm = keepOf(t);
                    // A rule answer of 0 means "no rule", and then the smaller radius is kept
                    // instead. A genuine rule of zero cannot be told apart.
                    bool fromList = keepMm > 0;
                    double keep = fromList ? keepMm / mmPerUnit   // the rule's number, carried to drawing units
                                           : Math.Min(Math.Max(0, piece.R), Math.Max(0, t.R));   // the smaller of the two radii
                    if (keep <= 0) continue;
                    double d = Math.Sqrt((p[0] - t.X) * (p[0] - t.X) + (p[1] - t.Y) * (p[1] - t.Y));
                    // Relative tolerance: a spot at exactly the clearance, give or take rounding,
                    // is not a clash. For a keep of 500 the slack is 5e-7.
                    if (d >= keep - 1e-9 * Math.Max(1, keep)) continue;
                    double over = keep - d;
                    // Only the deepest overlap is kept for each spot. Ties keep the first plant
                    // the grid yields.
                    if (worst == null || over > worstOver) { worst = new Clash { Index = i, X = p[0], Y = p[1], With = t, Dist = d, Keep = keep, FromList = fromList }; worstOver = over; }
                }
                if (worst != null) clashes.Add(worst);
            }
            return clashes;
        }

        /// <summary>Clashes across spots of different pieces: the spots are grouped by the piece behind each
        /// (`pieceOf(i)`, or `fallback` when that gives null) and each group is checked with its own piece.
        /// Each clash names its spot by its index in <em>spots</em>, in index order.</summary>
        public static List<Clash> FindEach(IList<double[]> spots, Func<int, NewPiece> pieceOf, NewPiece fallback,
                                           IList<ThereNow> there, Rule rule, double mmPerUnit)
        {
            var clashes = new List<Clash>();
            if (spots == null || spots.Count == 0 || there == null || there.Count == 0) return clashes;
            var buckets = new Dictionary<NewPiece, List<int>>();
            var order = new List<NewPiece>();
            for (int i = 0; i < spots.Count; i++)
            {
                NewPiece pc = null;
                // A throwing pieceOf is treated like one returning null, so the fallback is used.
                // With no fallback, the spot is skipped.
                try { pc = pieceOf != null ? pieceOf(i) : null; } catch { pc = null; }
                if (pc == null) pc = fallback;
                if (pc == null) continue;
                List<int> list;
                // Spots are grouped by piece reference, not by value, so two equal but separate
                // NewPiece objects are checked apart. order keeps first-seen group order.
                if (!buckets.TryGetValue(pc, out list)) { list = new List<int>(); buckets[pc] = list; order.Add(pc); }
                list.Add(i);
            }
            foreach (var pc in order)
            {
                var idx = buckets[pc];
                foreach (var c in Find(idx.Select(i => spots[i]).ToList(), pc, there, rule, mmPerUnit))
                {
                    // Find numbers clashes within its group's sublist, so they are mapped back to
                    // indexes in the full spots list before the final sort.
                    c.Index = idx[c.Index];
                    clashes.Add(c);
                }
            }
            return clashes.OrderBy(c => c.Index).ToList();
        }

        private sealed class Grid
        {
            private readonly Dictionary<long, List<ThereNow>> _b = new Dictionary<long, List<ThereNow>>();
            private readonly double _cell;
            public Grid(IList<ThereNow> there, double cell)
            {
                // The floor keeps the cell size above zero, so the division in Cx never divides by
                // zero.
                _cell = Math.Max(cell, 1e-9);
                foreach (var t in there)
                {
                    if (t == null) continue;
                    long k = Key(Cx(t.X), Cx(t.Y));
                    List<ThereNow> l; if (!_b.TryGetValue(k, out l)) { l = new List<ThereNow>(); _b[k] = l; }
                    l.Add(t);
                }
            }
            private long Cx(double v) => (long)Math.Floor(v / _cell);
            /// <summary>
            /// Cell coordinates are mixed into one long hash. Two cells may share a key, which only
            /// adds extra candidates, since every candidate's distance is checked anyway.
            /// </summary>
            private static long Key(long i, long j) => (i * 73856093L) ^ (j * 19349663L);
            public IEnumerable<ThereNow> Near(double x, double y)
            {
                long i = Cx(x), j = Cx(y);
                // A plant filed under a shared key could turn up from two neighbouring cells, so
                // it is yielded once.
                var seen = new System.Collections.Generic.HashSet<ThereNow>();
                for (long a = i - 1; a <= i + 1; a++)
                    for (long b = j - 1; b <= j + 1; b++)
                    {
                        List<ThereNow> l;
                        if (_b.TryGetValue(Key(a, b), out l))
                            foreach (var t in l) if (seen.Add(t)) yield return t;
                    }
            }
        }


        /// <summary>Those clashes put in words. null when there are none.</summary>
        public static string Words(IList<Clash> clashes, string unit)
        {
            if (clashes == null || clashes.Count == 0) return null;
            var parts = Parts(clashes, unit);
            return clashes.Count + " within a clearance, placed and highlighted: " + string.Join("; ", parts.ToArray());
        }

        /// <summary>The same notice without claiming the batch has been placed or highlighted.</summary>
        public static string LiveWords(IList<Clash> clashes, string unit)
        {
            if (clashes == null || clashes.Count == 0) return null;
            return clashes.Count + " within a clearance: " + string.Join("; ", Parts(clashes, unit).ToArray());
        }

        /// <summary>One line per plant kept from and amount kept, naming the distances of its first three clashes.</summary>
        private static List<string> Parts(IList<Clash> clashes, string unit)
        {
            var parts = new List<string>();
            // Clashes are grouped by the existing plant's name and the kept amount, rounded to 6
            // places, so one line covers every spot kept from the same kind by the same amount.
            // Radius-based clashes share the "T" group.
            foreach (var g in clashes.GroupBy(c => c.With.Name + "|" + (c.FromList
                    ? "L" + Math.Round(c.Keep, 6).ToString(System.Globalization.CultureInfo.InvariantCulture) : "T")))
            {
                var list = g.ToList();
                string name = string.IsNullOrWhiteSpace(list[0].With.Name) ? "a piece already there" : list[0].With.Name.Trim();
                // Only the first three distances are listed, in clash order. An ellipsis marks any
                // more.
                var near = list.Take(3).Select(c => Num(c.Dist, unit)).ToList();
                string nearest = near.Count == 1 ? near[0] : string.Join(", ", near.Take(near.Count - 1).ToArray()) + " and " + near[near.Count - 1];
                if (list.Count > 3) nearest += " …";
                // A radius-based keep is worded as sitting on top of the plant, not as a
                // clearance.
                string what = list[0].FromList ? " (keep " + PlacingWords.Len(list[0].Keep, unit) + ")" : " (on top of it)";
                parts.Add(name + " " + nearest + " " + unit + " away" + what);
            }
            return parts;
        }
        /// <summary>The placed notice with its closing instruction. null when there is nothing to show.</summary>
        public static string Placed(IList<Clash> clashes, string unit)
        {
            string w = Words(clashes, unit);
            return w == null ? null : w + ". Red until Esc.";
        }

        // A drawing distance shown in the given unit.
        private static string Num(double drawingUnits, string unit)
            => FurnitureShapes.Show(Math.Round(drawingUnits * FurnitureShapes.MmPer(unit)), unit);
    }

    /// <summary>An edge segment, given by its endpoints.</summary>
    public struct EdgeSeg
    {
        public double X1, Y1, X2, Y2;
        public EdgeSeg(double x1, double y1, double x2, double y2) { X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; }
    }

    public sealed class EdgeHit
    {
        /// <summary>Nearest point on the nearest edge, and how far from the click it lies.</summary>
        public double FootX, FootY, Distance;
        /// <summary>The edge's direction, from its first endpoint to its second, in degrees.</summary>
        public double DirDeg;
    }

    public sealed class EdgeFace
    {
        /// <summary>Where the piece ends up standing off the edge (the click, if there was no edge).</summary>
        public double X, Y;
        /// <summary>The bearing its front should face, toward the edge.</summary>
        public double FacingDeg;
        /// <summary>Whether an edge was actually there to face.</summary>
        public bool Faced;
        /// <summary>The gap from the piece's front to the edge, for the line that says so.</summary>
        public double GapU = double.NaN;
    }

    public sealed class NearestEdge
    {
        /// <summary>How far the click reaches for an edge, in mm.</summary>
        public const double ReachMm = 3000;

        /// <summary>How far a piece's front is set back from the edge, in mm.</summary>
        public const double FigureSetBackMm = 600;

        /// <summary>The names of the ways of standing a piece; the default first.</summary>
        public static readonly string[] Words = { "Toward the Edge", "Click the Way", "Fixed" };

        public int Count => _segs.Count;
        public double Reach => _reach;

        private readonly double _reach;
        private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();
        private readonly List<EdgeSeg> _segs = new List<EdgeSeg>();

        /// <summary>The edges, bucketed in cells of <paramref name="reachU"/> drawing units, so one instance serves
        /// every piece a batch places.</summary>
        public NearestEdge(IEnumerable<EdgeSeg> segs, double reachU)
        {
            _reach = reachU > 0 ? reachU : 1.0;
            if (segs == null) return;
            foreach (var s in segs)
            {
                // skip a segment of no length
                if (Math.Abs(s.X2 - s.X1) < 1e-12 && Math.Abs(s.Y2 - s.Y1) < 1e-12) continue;
                int idx = _segs.Count;
                _segs.Add(s);
                // A segment spanning more than 64 cells is cut into pieces about one cell long, each filed on its own.
                long cx0 = Cell(Math.Min(s.X1, s.X2)), cx1 = Cell(Math.Max(s.X1, s.X2));
                long cy0 = Cell(Math.Min(s.Y1, s.Y2)), cy1 = Cell(Math.Max(s.Y1, s.Y2));
                // Filing a long segment under every cell of its bounding box could touch a huge
                // number of cells. Past 64, it is cut into roughly cell-length pieces, each boxed
                // on its own. A 10-cell diagonal then files about 10 small boxes instead of 100.
                if ((cx1 - cx0 + 1) * (cy1 - cy0 + 1) > 64)
                {
                    // The whole segment is taken back out, and only its pieces stay searchable.
                    _segs.RemoveAt(idx);
                    double slen = Math.Sqrt((s.X2 - s.X1) * (s.X2 - s.X1) + (s.Y2 - s.Y1) * (s.Y2 - s.Y1));
                    // At least two pieces, so a short but diagonal span is still split.
                    int sub = Math.Max(2, (int)Math.Ceiling(slen / _reach));
                    for (int i = 0; i < sub; i++)
                    {
                        double a0 = (double)i / sub, a1 = (double)(i + 1) / sub;
                        AddOne(new EdgeSeg(s.X1 + (s.X2 - s.X1) * a0, s.Y1 + (s.Y2 - s.Y1) * a0,
                                           s.X1 + (s.X2 - s.X1) * a1, s.Y1 + (s.Y2 - s.Y1) * a1));
                    }
                    continue;
                }
                for (long cx = cx0; cx <= cx1; cx++)
                    for (long cy = cy0; cy <= cy1; cy++)
                        Put(cx, cy, idx);
            }
        }

        /// <summary>File one segment under the cells it crosses (the cut-up pieces of a long one).</summary>
        private void AddOne(EdgeSeg s)
        {
            int idx = _segs.Count;
            _segs.Add(s);
            long cx0 = Cell(Math.Min(s.X1, s.X2)), cx1 = Cell(Math.Max(s.X1, s.X2));
            long cy0 = Cell(Math.Min(s.Y1, s.Y2)), cy1 = Cell(Math.Max(s.Y1, s.Y2));
            for (long cx = cx0; cx <= cx1; cx++)
                for (long cy = cy0; cy <= cy1; cy++)
                    Put(cx, cy, idx);
        }
        private long Cell(double v) => (long)Math.Floor(v / _reach);
        /// <summary>
        /// The high 32 bits hold the x cell and the low 32 the y cell. Masking y keeps a negative y
        /// from spreading sign bits into x.
        /// </summary>
        private static long Key(long cx, long cy) => (cx << 32) ^ (cy & 0xffffffffL);
        private void Put(long cx, long cy, int i)
        {
            List<int> l; long k = Key(cx, cy);
            if (!_cells.TryGetValue(k, out l)) { l = new List<int>(); _cells[k] = l; }
            l.Add(i);
        }

        /// <summary>The nearest edge to the point within reach, or null.</summary>
        public EdgeHit Nearest(double x, double y)
        {
            EdgeHit best = null;
            long cx = Cell(x), cy = Cell(y);
            var seen = new System.Collections.Generic.HashSet<int>();
            // Cells are one reach wide, so the 3 by 3 block covers every segment within reach of
            // the click.
            for (long i = cx - 1; i <= cx + 1; i++)
                for (long j = cy - 1; j <= cy + 1; j++)
                {
                    List<int> l; if (!_cells.TryGetValue(Key(i, j), out l)) continue;
                    foreach (var si in l) if (seen.Add(si))
                    {
                        var s = _segs[si];
                        // the foot of the perpendicular, clamped to the segment: the nearest point of the edge to the click
                        double fx, fy;
                        double dist = Foot(s, x, y, out fx, out fy);
                        // Candidates from nearby cells can still lie beyond reach, so they are
                        // checked again.
                        if (dist > _reach + 1e-9) continue;
                        // A strictly closer edge is needed to replace the current best, so equal
                        // distances keep the first one found.
                        if (best == null || dist < best.Distance - 1e-12)
                            best = new EdgeHit { FootX = fx, FootY = fy, Distance = dist,
                                DirDeg = Math.Atan2(s.Y2 - s.Y1, s.X2 - s.X1) * 180.0 / Math.PI };
                    }
                }
            return best;
        }

        /// <summary>The nearest point of a segment to the click, and how far it lies.</summary>
        public static double Foot(EdgeSeg s, double x, double y, out double fx, out double fy)
        {
            double dx = s.X2 - s.X1, dy = s.Y2 - s.Y1;
            double l2 = dx * dx + dy * dy;
            // A zero-length segment takes its first endpoint as the foot.
            double t = l2 < 1e-24 ? 0 : ((x - s.X1) * dx + (y - s.Y1) * dy) / l2;
            // Clamping t to 0..1 returns an endpoint when the perpendicular falls outside the
            // segment.
            if (t < 0) t = 0; else if (t > 1) t = 1;
            fx = s.X1 + t * dx; fy = s.Y1 + t * dy;
            return Math.Sqrt((x - fx) * (x - fx) + (y - fy) * (y - fy));
        }

        /// <summary>Where the piece ends up standing off the edge, and which bearing its front should face.
        /// With a <c>setBackU</c> the piece is moved that far plus its <c>frontU</c> off the edge; without one
        /// it stays at the click. <paramref name="extraDeg"/> turns the bearing a further bit.</summary>
        public static EdgeFace Face(double x, double y, EdgeHit hit, double setBackU, double frontU,
                                    double extraDeg, double noEdgeDeg)
        {
            // With no edge, the facing is the given default turned by extraDeg, and Faced stays
            // false.
            var f = new EdgeFace { X = x, Y = y, FacingDeg = RunStations.Norm(noEdgeDeg + extraDeg) };
            if (hit == null) return f;
            double nx, ny;
            // The unit normal comes from the foot to the click. When the click lies on the edge
            // that direction is undefined, so the edge direction turned by 90 degrees is used
            // instead.
            if (hit.Distance > 1e-9) { nx = (x - hit.FootX) / hit.Distance; ny = (y - hit.FootY) / hit.Distance; }
            else { // the click is on the edge itself: its normal is the edge's
                double th = (hit.DirDeg + 90.0) * Math.PI / 180.0; nx = Math.Cos(th); ny = Math.Sin(th);
            }
            // (nx, ny) points from the edge to the click, so the front faces the opposite way.
            f.FacingDeg = RunStations.Norm(Math.Atan2(-ny, -nx) * 180.0 / Math.PI + extraDeg);
            f.Faced = true;
            // The piece centre stands setBackU plus its front depth from the foot, so its front
            // ends setBackU from the edge. A negative front depth counts as 0.
            if (setBackU > 0) { double off = setBackU + Math.Max(0, frontU); f.X = hit.FootX + nx * off; f.Y = hit.FootY + ny * off; f.GapU = setBackU; }
            else f.GapU = hit.Distance - Math.Max(0, frontU);
            return f;
        }

        /// <summary>The set-back in words: how much of one there is, or that the piece stays at the click.</summary>
        public static string SetBackWords(double mm, string unit)
        {
            return mm > 0
                ? LandscapeSuite.Core.Types.MadeUnits.SaidIn(mm, unit) + " from its front to the edge"
                : "0: at the click, turned to the edge";
        }

        /// <summary>The selection notice. Empty when there is nothing to say.</summary>
        public static string LiveWords(EdgeFace f, double mmPerU, string unit)
        {
            if (f == null) return "";
            if (!f.Faced)
                return "No edge within " + LandscapeSuite.Core.Types.MadeUnits.SaidIn(ReachMm, unit) + ": a second click turns it";
            // A NaN gap shows as 0. A negative gap is shown as 0 too, then converted to mm and
            // rounded.
            double m = double.IsNaN(f.GapU) ? 0 : Math.Max(0, f.GapU) * mmPerU;
            return "Faces the nearest edge · " + LandscapeSuite.Core.Types.MadeUnits.SaidIn(Math.Round(m), unit) + " from its front";
        }
    }

    // ---------- The Round These Trees grille advisory ----------

    /// <summary>Tree grilles: which shelves hold them, whether a piece has moved off its trunk, and how a grille is
    /// squared to the nearest kerb.</summary>
    public static class TreeGrilles
    {
        public const string RoundTheseTrees = "Round These Trees";

        public static string Noun(int aimed, int centred)
        {
            // No centred pieces gives "fitting". Otherwise no aimed pieces gives "grille", and a
            // mix gives "piece".
            if (centred == 0) return "fitting";
            if (aimed == 0) return "grille";
            return "piece";
        }

        /// <summary>Whether a shelf holds grilles, by its name.</summary>
        public static bool IsTreeShelf(string shelfName)
        {
            string n = (shelfName ?? "").ToLowerInvariant();
            // Shelf names are matched by substring in lower case, so any shelf whose name contains
            // these words counts.
            return n.Contains("grille") || n.Contains("grate") || n.Contains("tree guard") || n.Contains("tree grid");
        }

        /// <summary>Whether the piece lies more than one millimetre, in drawing units, from the trunk.</summary>
        public static bool Moved(double pieceX, double pieceY, double trunkX, double trunkY, double unitMm)
            => Math.Sqrt((trunkX - pieceX) * (trunkX - pieceX) + (trunkY - pieceY) * (trunkY - pieceY)) > (unitMm > 0 ? 1.0 / unitMm : 1e-6);

        /// <summary>The trunk's point and the turn that squares the grille to the kerb (or to the UCS without one).</summary>
        public static double[] Round(double trunkX, double trunkY, EdgeHit kerb, double ucsDeg)
        {
            // The kerb's direction turned to the nearest square of the UCS.
            double ease = kerb != null ? kerb.DirDeg : ucsDeg;
            ease = SquareTurn(ease, ucsDeg);
            return new double[] { trunkX, trunkY, ease };
        }

        /// <summary>A direction turned to the nearest quarter turn of the UCS.</summary>
        public static double SquareTurn(double dirDeg, double ucsDeg)
        {
            // The offset from the UCS to the direction is brought into (-45, 45] so the result is
            // the nearest quarter turn. With the UCS at 0, a direction of 100 gives an offset of
            // 10, so the grille turns to 10.
            double t = RunStations.Turn(ucsDeg, dirDeg) % 90;
            // At exactly 45 the offset is kept, not turned back, so a tie goes the positive way.
            if (t > 45) t -= 90;
            else if (t <= -45) t += 90;
            return RunStations.Norm(ucsDeg + t);
        }
    }

    // ---------- The picture of a reconcile run ----------

    /// <summary>A reference picture for a panel: line segments, translucent fill bands and dots, in panel space.</summary>
    public sealed class PanelPicture
    {
        public double W, H;                                   // the panel's own size
        public List<double[]> Lines = new List<double[]>();   // [x1,y1,x2,y2], panel space
        public List<double[]> Bands = new List<double[]>();   // [x1,y1,x2,y2,depth] — the fill bands, painted under the lines
        public List<PicDot> Dots = new List<PicDot>();        // trees/shrubs, as dots or letters
    }

    public sealed class PicDot
    {
        public double X, Y, R = 3.6;
        /// <summary>
        /// Letters are given as 0..25, so a caller maps A to 0.
        /// </summary>
        public int Letter = -1;      // -1 = a dot; 0..25 draws A..Z
        public PicDot(double x, double y, int letter = -1, double r = 3.6) { X = x; Y = y; Letter = letter; R = r; }
    }

    // ---------- The fill's holes, worded ----------

    /// <summary>How many holes the fill left out, and their area in m².</summary>
    public static class FillHoles
    {
        public static string Words(int holes, double holesM2)
        {
            // A negative count is worded as no holes. The area is rounded to two places and
            // trailing zeros are dropped, so 3.5 reads "3.5".
            if (holes <= 0) return "no holes";
            return (holes == 1 ? "1 hole, " : holes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " holes, ")
                + System.Math.Round(holesM2, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                + " m² left out";
        }
    }
}
