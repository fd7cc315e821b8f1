/*
 * Rearranges tag bubbles and their leaders into a tidier layout. OffOtherAreas looks for movable
 * tags whose leaders cross hatched areas. For each, it judges candidate placements and commits the
 * best one through ApplyNoWorse, which applies one or several moves at once and restores them all
 * if red tags or touching pairs increase nearby. ColumnsOf groups bubbles into columns with a
 * union-find over x-sorted positions, and the counting helpers measure those columns and their
 * neighbours. ColumnPass aligns off-edge columns, then LineUpBeside seats ragged neighbours on an
 * edge, both appending their outcome to ColumnNote.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Annotation.Tidy
{
    // Non-overlapping tidy of tag bubbles and their leaders.

    internal static partial class TE
    {
        /// <summary>
        /// Each [ThreadStatic] field here has its own copy on every thread, and none has an
        /// initializer, so each starts at false, zero or null on every thread.
        /// </summary>
        [ThreadStatic] private static bool _mendCap;
        [ThreadStatic] private static int _mendsLeft;

        internal const double CoverMax = 0.15;

        [ThreadStatic] private static System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<HInfo>> _hatchGrid;
        [ThreadStatic] private static Ctx _hatchGridFor;
        [ThreadStatic] private static double _hatchCell;
        [ThreadStatic] internal static long PfCover, PfCoverN, PfEval, PfEvalN, PfCtx, PfCtxN;

        [ThreadStatic] private static double[] _ax, _ay, _bx, _by;
        private const int BigPlan = 150;
        private const double ImproveMargin = 0.5;
        internal const double BubbleD = 8.0, TextH = 2.5, PGap = 1.0, BubbleGap = 1.5;
        internal const double PPitch = 10.0, PStub = 4.0, PLanding = 8.0;
        internal const double CapD = 3.0, TodayPref = 12.0, AlignTol = 0.5;
        internal const double Cell = 1.5;
        private const double BendTolDeg = 0.05;
        internal const double BentFloor = 1e9;
        internal const string RangeWords = ", outside Leader Length: no clear spot inside it";
        private const int StackMin = 30;
        /// <summary>
        /// Scales c.K into both the column tolerance and the reach in ColumnPass, and into the gap
        /// passed to NearColumn in LineUpBeside; with K = 4 each is 1.0.
        /// </summary>
        private const double StackShare = 0.25;
        private const int MassMin = 8;
        private const double MassJoin = 3.0;
        private const double RailFixed = 14.0, RailMaxRatio = 22.0;
        private const int SkCap = 8;
        private const int JKeepMax = 1500000;

        [ThreadStatic] internal static string NeverNote;
        /// <summary>
        /// Not thread-static, so all threads read and write this one counter.
        /// </summary>
        internal static long AtOnceRuns;
        [ThreadStatic] private static bool _inPar;
        [ThreadStatic] private static TE.RedSnap _red;
        [ThreadStatic] private static List<Bub> _boxFor;
        [ThreadStatic] private static BoxD[] _boxes;
        [ThreadStatic] private static string LastRefusal;
        [ThreadStatic] internal static string StackNote;
        [ThreadStatic] private static int _stackCross;
        [ThreadStatic] private static int[] _why;
        [ThreadStatic] private static string _crossTag;
        [ThreadStatic] private static int _crossExtra;
        [ThreadStatic] internal static string LastWhy;
        [ThreadStatic] private static DateTime _deadline;
        [ThreadStatic] private static bool _late;
        [ThreadStatic] private static double _secs;
        [ThreadStatic] private static Func<bool> _enough;
        [ThreadStatic] private static Func<bool> _abortWhen;
        /// <summary>
        /// Not thread-static either, so one setting applies to every thread.
        /// </summary>
        internal static bool ScoreCheck;
        [ThreadStatic] private static bool _inSquare;
        [ThreadStatic] internal static List<NearWhy> LastNear;
        [ThreadStatic] internal static Ctx LastCtx;
        [ThreadStatic] internal static List<TTag> LastTags;

        /// <summary>
        /// Runs at most two passes, and returns how many moves were committed in all. A tag is
        /// tried when it is movable, not red and its leader crosses at least one area. Among its
        /// candidates, the one crossing the fewest areas wins, and the lower Cost breaks ties.
        /// </summary>
        internal static int OffOtherAreas(Ctx c, List<TTag> tags)
        {
            int moved = 0;
            bool gamble = c.O != null && c.O.AcrossAmber;   // a line through an amber obstacle, for elbow room
            bool cherry = c.O != null && c.O.AcrossTight;   // a line through a tight pinch, likewise
            // The second pass runs only if the first committed something (see the break at the end
            // of the loop).
            for (int pass = 0; pass < 2; pass++)            // leaving a spot can free another, once
            {
                int before = moved;
                List<Bub> bubs = tags.ConvertAll(t => BubAt(c, t.X, t.Y, t.Id));
                // The stuck list is fixed before any move in this pass, which is why each entry is
                // checked again for red and areas just below.
                var stuck = new List<int>();
                for (int i = 0; i < tags.Count; i++)
                    if (Movable(tags[i]) && !RedAt(c, tags, bubs, i) && AreasOf(c, tags[i]) > 0)
                        stuck.Add(i);
                foreach (int i in stuck)
                {
                    c.Check();
                    bubs = tags.ConvertAll(t => BubAt(c, t.X, t.Y, t.Id)); // earlier fixes may have moved bubbles
                    if (RedAt(c, tags, bubs, i)) continue;
                    int areas = AreasOf(c, tags[i]);
                    if (areas == 0) continue;

                    // Baselines from the current leader: a candidate may cross no more plants than
                    // this, and crowns is handed to Judge.
                    int crossed = PlantsCrossed(c, tags[i].Leader, tags[i].Target);
                    int crowns = LeaderHits(c, tags[i].Leader, tags[i].Target).Crowns;
                    // bestAreas starts at the current count, so together with the check below a
                    // candidate must strictly lower the areas crossed.
                    TE.Cand best = null; int bestAreas = areas;
                    foreach (var ht in Candidates(c, tags[i]))
                    {
                        var cand = Judge(c, tags, bubs, i, ht, crowns, null);
                        if (cand == null || cand.Touch > 0) continue;            // never onto another touch
                        if (cand.Tight > 0 && !cherry) continue;                 // nor through a tight pinch
                        if (cand.Amber > 0 && !gamble) continue;                 // nor through an amber obstacle
                        if (PlantsCrossed(c, ht.Leader, ht.Target) > crossed) continue; // nor across more plants
                        int to = AreasOf(c, ht);
                        // With a tag crossing 2 areas, a candidate crossing 2 is dropped and one
                        // crossing 1 is kept; several candidates crossing 1 then compete on Cost.
                        if (to >= areas || !ClearOfLanes(c, tags, bubs, i, ht)) continue;
                        if (best == null || to < bestAreas || (to == bestAreas && cand.Cost < best.Cost)) { best = cand; bestAreas = to; }
                    }
                    // The note goes on the candidate before committing, so it only reaches the
                    // list if ApplyNoWorse keeps the move.
                    if (best != null) best.T.How = "moved off another hatch to a clear spot";
                    // moved counts only committed moves; a refused move leaves tags as they were.
                    if (best != null && ApplyNoWorse(c, tags, i, best.T)) moved++;
                }
                if (moved == before) break;
            }
            return moved;
        }

        /// <summary>
        /// Tests the proposed tag n in both directions against every other tag: n's leader against
        /// each other bubble, and each other leader against n's bubble. Every measured gap must be
        /// at least SGap + Ch. Other bubbles come from bubs, i.e. their positions before the move.
        /// </summary>
        static bool ClearOfLanes(Ctx c, List<TTag> tags, List<Bub> bubs, int i, TTag n)
        {
            double gap = c.SGap + c.Ch;
            Bub nb = BubAt(c, n.X, n.Y, n.Id);
            List<Pt> leader = n.Leader;
            // A proposed tag without a leader passes with no check at all, including its bubble
            // against other leaders.
            if (leader == null) return true;
            for (int j = 0; j < tags.Count; j++)
            {
                if (j == i) continue;
                TTag o = tags[j]; Bub ob = bubs[j];
                for (int a = 0; a + 1 < leader.Count; a++)
                    if (G.GapSeg(ob, leader[a], leader[a + 1]) < gap) return false;
                if (o.Leader != null)
                    for (int b = 0; b + 1 < o.Leader.Count; b++)
                        if (G.GapSeg(nb, o.Leader[b], o.Leader[b + 1]) < gap) return false;
            }
            return true;
        }

        /// <summary>
        /// Sums what AreasCrossed reports for each consecutive pair of leader points; a missing
        /// leader, or one with fewer than two points, gives 0.
        /// </summary>
        static int AreasOf(Ctx c, TTag t)
        {
            List<Pt> L = t.Leader; if (L == null) return 0;
            int n = 0;
            for (int i = 0; i + 1 < L.Count; i++) n += AreasCrossed(c, L[i], L[i + 1], t.Id);
            return n;
        }

        /// <summary>
        /// Single-move form of the batch overload below, so a lone move gets the same
        /// keep-or-restore rule.
        /// </summary>
        static bool ApplyNoWorse(Ctx c, List<TTag> tags, int i, TTag ni)
            => ApplyNoWorse(c, tags, new[] { new KeyValuePair<int, TTag>(i, ni) });

        // Several tags move as one. The moves are kept only if, among the moved
        // tags and every tag whose leader or bubble lies near them, no more are
        // red, no more pairs touch and no moved tag lands on a bubble; otherwise
        // every moved tag is restored.
        static bool ApplyNoWorse(Ctx c, List<TTag> tags, IList<KeyValuePair<int, TTag>> moves)
        {
            // One bent replacement refuses the whole batch before any tag is touched.
            foreach (var mv in moves)
                if (Bent(c, mv.Value)) return false;
            // moves must hold at least one entry, since moves[0] seeds the box; the box then grows
            // over both the old and the new leader of every move.
            BoxD box = G.BBoxOf(tags[moves[0].Key].Leader, 0);
            foreach (var mv in moves)
                foreach (List<Pt> L in new[] { tags[mv.Key].Leader, mv.Value.Leader })
                {
                    BoxD lb = G.BBoxOf(L, 0);
                    box.X0 = Math.Min(box.X0, lb.X0);
                    box.Y0 = Math.Min(box.Y0, lb.Y0);
                    box.X1 = Math.Max(box.X1, lb.X1);
                    box.Y1 = Math.Max(box.Y1, lb.Y1);
                }
            // Pads the box by bubble size plus the vertical offset; with HW 4, HH 2 and Dy -3 the
            // pad is 15 on each side.
            double pad = 2 * (c.HW + c.HH) + Math.Abs(c.Dy);
            box.X0 -= pad; box.Y0 -= pad; box.X1 += pad; box.Y1 += pad;

            var movedSet = new HashSet<int>();
            foreach (var mv in moves) movedSet.Add(mv.Key);
            var near = new List<int>();
            for (int v = 0; v < tags.Count; v++)
            {
                // Moved tags are always judged, even without a leader.
                if (movedSet.Contains(v)) { near.Add(v); continue; }
                TTag w = tags[v];
                // An unmoved tag without a leader is never counted in the before/after comparison.
                if (w.Leader == null) continue;
                BoxD wb = G.BBoxOf(w.Leader, 0);
                // Each unmoved tag's extent joins its leader box with its bubble rectangle,
                // centred at (X, Y + Dy) with half sizes HW and HH; any overlap with the padded
                // box makes it near.
                double x0 = Math.Min(wb.X0, w.X - c.HW), x1 = Math.Max(wb.X1, w.X + c.HW);
                double y0 = Math.Min(wb.Y0, w.Y + c.Dy - c.HH), y1 = Math.Max(wb.Y1, w.Y + c.Dy + c.HH);
                if (x1 < box.X0 || x0 > box.X1 || y1 < box.Y0 || y0 > box.Y1) continue;
                near.Add(v);
            }

            // The before counts are taken on the untouched list so they can be compared like for
            // like.
            List<Bub> before = tags.ConvertAll(t => BubAt(c, t.X, t.Y, t.Id));
            int redBefore = 0;
            foreach (int v in near) if (RedAt(c, tags, before, v)) redBefore++;
            int touchBefore = TouchPairs(c, tags, before, near);

            var old = new List<TTag>();
            // The replaced tags are kept in the order of moves so the restore below can undo them
            // one to one.
            foreach (var mv in moves) { old.Add(tags[mv.Key]); tags[mv.Key] = mv.Value; }

            List<Bub> after = tags.ConvertAll(t => BubAt(c, t.X, t.Y, t.Id));
            int redAfter = 0;
            foreach (int v in near) if (RedAt(c, tags, after, v)) redAfter++;
            // Equal counts are accepted, so a move that changes neither red nor touches still
            // stands; all three tests must pass.
            if (redAfter <= redBefore && TouchPairs(c, tags, after, near) <= touchBefore && !MovedOntoBubble(c, tags, after, moves))
                return true;

            // Puts every moved tag back, leaving the list exactly as it was on entry.
            for (int m = 0; m < moves.Count; m++) tags[moves[m].Key] = old[m];
            return false;
        }

        /// <summary>
        /// Groups bubbles into columns. A pair joins when both are on the same side, their edges
        /// lie within 2*hw, and their vertical gap is at most hh. Joins are transitive through the
        /// union-find. Only groups of three or more, where at least two members share an edge
        /// within tol, are returned, in order of each group's first index.
        /// </summary>
        internal static List<List<int>> ColumnsOf(IList<double> x, IList<double> y,
            IList<int> side, double hw, double hh, double tol)
        {
            int[] parent = new int[x.Count];
            for (int k = 0; k < x.Count; k++) parent[k] = k;
            // Path-halving find: each step points a node at its grandparent, keeping the trees
            // shallow across the many unions below.
            int Find(int i)
            {
                for (; parent[i] != i; i = parent[i]) parent[i] = parent[parent[i]];
                return i;
            }
            var order = new List<int>();
            for (int k = 0; k < x.Count; k++) order.Add(k);
            // Ties in x fall back to the index, so the scan order and the resulting groups do not
            // depend on the sort's handling of equal keys.
            order.Sort((a, b) => x[a].CompareTo(x[b]) == 0 ? a.CompareTo(b) : x[a].CompareTo(x[b]));
            for (int k = 0; k < order.Count; k++)
            {
                int i = order[k];
                for (int m = k + 1; m < order.Count; m++)
                {
                    int j = order[m];
                    // Valid as a break only because order is sorted by x: every later j is at
                    // least as far.
                    if (x[j] - x[i] > 4 * hw) break;                 // far enough away by x: later ones too
                    if (side[i] != side[j]) continue;
                    // The edge is x - side*hw; with x = 20 and hw = 4 that is 16 for side 1 and 24
                    // for side -1.
                    double ei = x[i] - side[i] * hw, ej = x[j] - side[j] * hw;
                    // With hw = 4, edges 16 and 23.9 can join, while 16 and 24 cannot.
                    if (Math.Abs(ei - ej) > 2 * hw - 1e-9) continue; // edges too far apart to line up
                    // With hh = 2, centres 6 apart join (6 - 4 = 2 ≤ 2) and centres 7 apart do
                    // not.
                    if (Math.Abs(y[i] - y[j]) - 2 * hh > hh) continue; // vertical gap above half a bubble's height
                    int ri = Find(i), rj = Find(j);
                    // Since only same-side pairs are ever joined, every member of a group shares
                    // one side.
                    if (ri != rj) parent[ri] = rj;
                }
            }
            // roots records each group at its lowest index, so the result keeps that order.
            var groups = new Dictionary<int, List<int>>(); var roots = new List<int>();
            for (int i = 0; i < x.Count; i++)
            {
                int r = Find(i);
                if (!groups.TryGetValue(r, out List<int> members)) { groups[r] = members = new List<int>(); roots.Add(r); }
                members.Add(i);
            }
            var res = new List<List<int>>();
            foreach (var r in roots)
            {
                var members = groups[r];
                if (members.Count < 3) continue;
                double edge = EdgeOf(members, x, side, hw, tol, out int shared);
                if (edge != double.MinValue && shared >= 2) res.Add(members);
            }
            return res;
        }

        // The shared edge of a column: the bubble edge most members sit on.
        static double EdgeOf(List<int> l, IList<double> x, IList<int> side, double hw, double tol, out int shared)
        {
            double edge = double.MinValue; shared = 0;
            foreach (int m in l)
            {
                double cand = x[m] - side[m] * hw; int n = 0;
                foreach (int o in l) if (Math.Abs(x[o] - side[o] * hw - cand) <= tol) n++;
                if (n > shared) { shared = n; edge = cand; }
            }
            return edge;
        }

        // Counts the columns whose members' edges spread wider than the tolerance.
        internal static int ColumnsNotAligned(IList<double> x, IList<double> y,
            IList<int> side, double hw, double hh, double tol)
        {
            int n = 0;
            foreach (var members in ColumnsOf(x, y, side, hw, hh, tol))
            {
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (int i in members)
                {
                    double edge = x[i] - side[i] * hw;
                    if (edge < lo) lo = edge;
                    if (edge > hi) hi = edge;
                }
                // A column whose edges are 10, 10.2 and 10.8 with tol 0.5 spreads 0.8 and counts
                // as not aligned.
                if (hi - lo > tol) n++;
            }
            return n;
        }

        // The bubbles outside any column that stand within the column's band
        // and less than three bubble widths to either side of it.
        internal static List<int> NearColumn(IList<double> x, IList<double> y,
            List<int> col, HashSet<int> colOf, double hw, double hh, double gap)
        {
            var res = new List<int>();
            double top = double.MaxValue, bottom = double.MinValue, lo = double.MaxValue, hi = double.MinValue;
            double reach = 2 * hh + gap;
            foreach (int i in col)
            {
                if (y[i] < top) top = y[i];
                if (y[i] > bottom) bottom = y[i];
                if (x[i] - hw < lo) lo = x[i] - hw;
                if (x[i] + hw > hi) hi = x[i] + hw;
            }
            for (int i = 0; i < x.Count; i++)
            {
                if (colOf.Contains(i)) continue;
                // The band runs from the topmost to the bottommost centre, widened by 1.5*reach;
                // with hh 2 and gap 1, reach is 5 and the widening is 7.5 each way.
                if (y[i] < top - 1.5 * reach || y[i] > bottom + 1.5 * reach) continue;
                // The horizontal distance is between the bubble's box and the column's outer x
                // extent, zero when they overlap; side is not looked at here.
                if (Math.Max(0, Math.Max(x[i] - hw - hi, lo - (x[i] + hw))) >= 3 * hw) continue;
                res.Add(i);
            }
            return res;
        }

        // The nearby bubbles whose edge is neither on a column edge nor on the
        // matching edge of another nearby bubble.
        internal static List<int> RaggedNear(IList<double> x, List<int> col, List<int> near, double hw, double tol)
        {
            var edges = new List<double>();
            foreach (int k in col) { edges.Add(x[k] - hw); edges.Add(x[k] + hw); }
            var res = new List<int>();
            foreach (int n in near)
            {
                bool seated = false;
                double lo = x[n] - hw, hi = x[n] + hw;
                foreach (double e in edges)
                    if (Math.Abs(lo - e) <= tol || Math.Abs(hi - e) <= tol) { seated = true; break; }
                if (!seated)
                    foreach (int m in near)
                    {
                        if (m == n) continue;                              // two nearby bubbles forming their own group
                        // Only like edges are compared here, left with left and right with right.
                        if (Math.Abs(lo - (x[m] - hw)) <= tol || Math.Abs(hi - (x[m] + hw)) <= tol) { seated = true; break; }
                    }
                if (!seated) res.Add(n);
            }
            return res;
        }

        // Counts, across all columns, the nearby bubbles that sit on no edge.
        internal static int RaggedBesideStacks(IList<double> x, IList<double> y, IList<int> side,
            double hw, double hh, double tol)
        {
            var cols = ColumnsOf(x, y, side, hw, hh, tol);
            var colOf = new HashSet<int>();
            foreach (var col in cols) foreach (int i in col) colOf.Add(i);
            // A set, so a bubble near two columns is counted once.
            var ragged = new HashSet<int>();
            foreach (var col in cols)
                foreach (int n in RaggedNear(x, col, NearColumn(x, y, col, colOf, hw, hh, tol), hw, tol))
                    ragged.Add(n);
            return ragged.Count;
        }

        // Lines up each column that is not aligned on its shared edge, first
        // together with movable tags standing beside it, then on its own, and
        // notes in ColumnNote what was aligned or kept and why.
        internal static int ColumnPass(Ctx c, List<TTag> tags)
        {
            ColumnNote = "";
            // Both come from c.K; for K = 4, tol and reach are each 1.0.
            double tol = StackShare * c.K;
            double reach = StackShare * c.K;
            int moved = 0;
            // Member sets already reported, at most once per pass.
            var reported = new HashSet<string>(StringComparer.Ordinal);
            // Alignment runs with column repair on; the caller's setting is restored after.
            bool wasRepair = c.O.RepairColumns;
            // The finally block below restores the caller's setting even when c.Check throws.
            c.O.RepairColumns = true;
            try
            {
                for (int pass = 0; pass < 3; pass++) // lining up one column may bring another into reach
                {
                    // These are snapshots from the start of the pass; columns and edges for the
                    // whole pass come from them.
                    var x = tags.ConvertAll(t => t.X);
                    var y = tags.ConvertAll(t => t.Y);
                    var side = tags.ConvertAll(t => t.Side);
                    var cols = ColumnsOf(x, y, side, c.HW, c.HH, tol);
                    var changed = false;
                    foreach (var col in cols)
                    {
                        c.Check();
                        // The edge the column lines up on (whether or not it needs lining up).
                        double edge = EdgeOf(col, x, side, c.HW, tol, out int shared);
                        var off = false;
                        // The column is off when any member's edge lies more than tol from the
                        // shared edge.
                        foreach (int k in col) if (Math.Abs(x[k] - side[k] * c.HW - edge) > tol) { off = true; break; }
                        if (!off) // already aligned: a tag beside it may still join it
                        {
                            // JoinBeside runs only on columns already aligned, and only when the
                            // ColumnBeside option is on.
                            if (c.O.ColumnBeside && JoinBeside(c, tags, col, edge, reach, reported) > 0)
                            {
                                moved++; changed = true;
                            }
                            continue;
                        }

                        var names = new List<string>();
                        foreach (int k in col) names.Add(tags[k].Id);
                        names.Sort(StringComparer.Ordinal);
                        // The key is the sorted ids plus the edge in round-trip form. reported is
                        // created before the pass loop, so a column with the same members and edge
                        // is attempted once across all passes.
                        string key = string.Join(",", names.ToArray()) + "@" + edge.ToString("R");
                        if (!reported.Add(key)) continue;
                        // The first member's side stands for the whole column, since ColumnsOf
                        // only joins same-side bubbles.
                        int s = side[col[0]];
                        double cy0 = double.MaxValue, cy1 = double.MinValue;
                        foreach (int k in col) { if (y[k] < cy0) cy0 = y[k]; if (y[k] > cy1) cy1 = y[k]; }
                        // Movable tags standing beside the column on its side are
                        // judged together with it.
                        var pool = new List<int>(col);
                        var members = new HashSet<int>(col);
                        for (int i = 0; i < tags.Count; i++)
                        {
                            if (members.Contains(i) || side[i] != s) continue;
                            if (!Movable(tags[i])) continue;
                            // The column's band reaches 2*HH + reach beyond its top and bottom
                            // centres.
                            if (y[i] < cy0 - 2 * c.HH - reach || y[i] > cy1 + 2 * c.HH + reach) continue;
                            if (Math.Abs(x[i] - s * c.HW - edge) > 4 * c.HW) continue; // beside the column, not in another run
                            // For side 1, a tag whose anchor x exceeds the edge is left out, and
                            // the reverse for side -1.
                            if (s * (tags[i].Anchor.X - edge) > 0) continue; // its anchor lies on the wrong side of the edge
                            pool.Add(i);
                        }
                        string neat = "";
                        bool done = false; int with = 0;
                        // There are at most four attempts: the pool level, the pool as they stand,
                        // the column level, the column as they stand. If the pool adds nobody,
                        // only the last two are tried.
                        foreach (var cand in (pool.Count > col.Count ? new[] { pool, col } : new[] { col }))
                        {
                            foreach (bool level in new[] { true, false })
                            {
                                // The column with its neighbours first, then on its own;
                                // level first, then as they stand.
                                if (AlignColumn(c, tags, cand, edge, s, reach, level, out string why))
                                { done = true; with = cand.Count; break; }
                                // Each failed attempt adds its size, mode and reason, e.g. "5
                                // level: why, 5 as they stand: why".
                                neat += (neat.Length > 0 ? ", " : "") + cand.Count + (level ? " level: " : " as they stand: ") + why;
                            }
                            if (done) break;
                        }
                        if (done)
                        {
                            moved++; changed = true;
                            // The note gives the column's size, the size of the set that
                            // succeeded, and any earlier failed attempts.
                            ColumnNote = ColumnNote + "column of " + col.Count + " aligned (" + with + " tags" + (neat.Length > 0 ? "; first " + neat : "") + "); ";
                        }
                        else
                            ColumnNote = ColumnNote + "column of " + col.Count + " kept (" + neat + "); ";
                    }
                    if (!changed) break;
                }

                if (c.O.ColumnBeside)
                {
                    // On the settled map, seat the bubbles beside each column
                    // on an edge.
                    var jx = tags.ConvertAll(t => t.X);
                    var jy = tags.ConvertAll(t => t.Y);
                    var jside = tags.ConvertAll(t => t.Side);
                    // Columns are found again on the final positions, since the passes above may
                    // have moved them.
                    foreach (var col in ColumnsOf(jx, jy, jside, c.HW, c.HH, tol))
                    {
                        c.Check();
                        moved += LineUpBeside(c, tags, col, tol);
                    }
                }
            }
            finally { c.O.RepairColumns = wasRepair; }
            return moved;
        }

        // The tags on the column's side, within its band and up to five bubble
        // widths off its edge, whose anchors do not lie past the edge;
        // with `offOnly`, those already on the edge are left out.
        internal static List<int> BesideOf(IList<double> x, IList<double> y, IList<int> side,
            IList<double> ax, List<int> col, double edge, double hw, double hh, double gap,
            double tol, bool offOnly)
        {
            var near = new List<int>();
            if (col == null || col.Count == 0) return near;
            int s = side[col[0]];
            // reach = 2*hh + gap, and the band extends 1.5*reach past the top and bottom centres.
            double top = double.MaxValue, bot = double.MinValue, reach = 2 * hh + gap;
            var inCol = new HashSet<int>(col);
            foreach (int i in col) { if (y[i] < top) top = y[i]; if (y[i] > bot) bot = y[i]; }
            for (int i = 0; i < x.Count; i++)
            {
                if (inCol.Contains(i)) continue;
                if (side[i] != s) continue;                               // the other side of the plants
                if (y[i] < top - 1.5 * reach || y[i] > bot + 1.5 * reach) continue; // another band up or down the page
                // d is how far the candidate's own side edge sits from the column edge; above 5*hw
                // it is out of reach.
                double d = Math.Abs(x[i] - s * hw - edge);
                if (d > 5 * hw) continue;
                if (offOnly && d <= tol) continue;                       // already on the edge
                if (s * (ax[i] - edge) > 0) continue;                    // the arrow runs to the wrong side of it
                near.Add(i);
            }
            return near;
        }

        // Moves each ragged bubble beside a column by the smallest shift that
        // puts one of its edges on a column edge or a neighbour's edge, and
        // notes in ColumnNote how many were lined up and why the rest were not.
        static int LineUpBeside(Ctx c, List<TTag> tags, List<int> col, double tol)
        {
            var xs = tags.ConvertAll(t => t.X);
            var ys = tags.ConvertAll(t => t.Y);
            var sd = tags.ConvertAll(t => t.Side);
            var colOf = new HashSet<int>();
            // colOf covers members of every column, so NearColumn skips bubbles belonging to any
            // other column too.
            foreach (var u in ColumnsOf(xs, ys, sd, c.HW, c.HH, tol)) foreach (int i in u) colOf.Add(i);
            var near = NearColumn(xs, ys, col, colOf, c.HW, c.HH, StackShare * c.K);
            var ragged = RaggedNear(xs, col, near, c.HW, tol);
            if (ragged.Count == 0) return 0;
            int moved = 0; string neat = "";
            foreach (int k in ragged)
            {
                var t = tags[k];
                if (!Movable(t)) continue;
                // Positions are rebuilt for each ragged tag, while near and the ragged list stay
                // as found at the start.
                var x = tags.ConvertAll(u => u.X);           // earlier joins have moved bubbles
                var mine = RaggedNear(x, col, near, c.HW, tol);
                if (mine.IndexOf(k) < 0) continue;           // seated by an earlier join in this batch
                var lands = new List<double>();
                // Landing edges are both edges of every column member and of every other nearby
                // bubble.
                foreach (int m in col) { lands.Add(tags[m].X - c.HW); lands.Add(tags[m].X + c.HW); }
                foreach (int m in near) if (m != k) { lands.Add(tags[m].X - c.HW); lands.Add(tags[m].X + c.HW); }
                var deltas = new List<double>();
                foreach (double e in lands)
                    foreach (double d in new[] { e - (t.X - c.HW), e - (t.X + c.HW) })
                        if (Math.Abs(d) > tol && Math.Abs(d) <= 2 * c.HW + 1e-9) deltas.Add(d);
                // Smallest shift first; equal sizes of opposite sign have no fixed order, as
                // List.Sort is not stable.
                deltas.Sort((a, b) => Math.Abs(a).CompareTo(Math.Abs(b)));
                // since keeps the latest reason for failure, so the note reports the last one met.
                string since = "no edge within a bubble's width"; double todaysDelta = double.NaN;
                foreach (double d in deltas)
                {
                    // Only the previous shift is compared, so repeats are skipped when they sit
                    // next to each other after sorting.
                    if (!double.IsNaN(todaysDelta) && Math.Abs(d - todaysDelta) < 1e-9) continue;
                    todaysDelta = d;
                    bool done = false;
                    for (int pass = 0; pass < 2 && !done; pass++)
                    {
                        c.Check();
                        // bx is the new edge on t's side after the shift.
                        double bx = t.X - t.Side * c.HW + d, land;
                        if (pass == 0)                        // the bend keeps its landing, shortened if the arrow is too near
                        {
                            land = LandOf(t);
                            double apexN = -t.Side * (t.Anchor.X - bx);
                            // apexN is how far the anchor lies past bx toward the plant. With side
                            // 1, bx 20 and anchor x 12 it is 8, so a landing of 10 is cut to 8 -
                            // 0.02*K, and refused if that falls below LandMin.
                            if (apexN < land + 1e-9)
                            {
                                if (apexN - 0.02 * c.K < c.LandMin - 1e-9) { since = "its arrow too near"; continue; }
                                land = apexN - 0.02 * c.K;
                            }
                        }
                        else                                   // the bend stays where it is and the landing takes up the move
                        {
                            // With side 1, bx 20 and bend x 12, the landing is 8; it is skipped
                            // outside LandMin..LandMax or if it equals the current landing.
                            land = t.Side * (bx - t.Bend.X);
                            if (land < c.LandMin - 1e-9 || land > c.LandMax + 1e-9 || Math.Abs(land - LandOf(t)) < 1e-9) continue;
                        }
                        // The new tag takes its position, side, landing, bend and a three-point
                        // leader from what Assemble returns.
                        var A = Assemble(c, bx - t.Side * land, t.Y, t.Anchor,
                            new Head { Mode = "bend", Fixed = true, Side = t.Side, Land = land, Stacked = IsStacked(t) });
                        if (A.Fold || A.Self) { since = "a leader folds back"; continue; }
                        var nt = t.Clone();
                        nt.X = A.B.X; nt.Y = A.B.Y; nt.Side = A.S; nt.Land = A.Land; nt.Bend = A.K;
                        nt.Leader = new List<Pt> { A.E, A.K, A.A };
                        nt.How = t.How + "; lined up beside its column";
                        // all is a copy holding the proposal, so ColumnFault can judge it while
                        // tags stays unchanged.
                        var all = new List<TTag>(tags); all[k] = nt;
                        var m9 = new List<KeyValuePair<int, TTag>> { new KeyValuePair<int, TTag>(k, nt) };
                        var fault = ColumnFault(c, tags, all, m9);
                        if (fault != null) { since = fault; continue; }
                        // On success ApplyNoWorse has already written nt into tags[k].
                        if (!ApplyNoWorse(c, tags, m9)) { since = "more red round it"; continue; }
                        done = true;
                    }
                    // A null since marks success, so this tag adds nothing to the note.
                    if (done) { moved++; since = null; break; }
                }
                // Tags are numbered from one in the note.
                if (since != null) neat = neat + (neat.Length > 0 ? ", " : "") + "#" + (k + 1) + ": " + since;
            }
            // Reached only when some ragged bubble was found; otherwise the method returns 0 above
            // and adds no note.
            ColumnNote = ColumnNote + "beside a column of " + col.Count + ": " + moved + " of " + ragged.Count + " lined up" + (neat.Length > 0 ? " (" + neat + ")" : "") + "; ";
            return moved;
        }
    }
}
