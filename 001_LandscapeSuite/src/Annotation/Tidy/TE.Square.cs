using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    internal static partial class TE
    {
        // What setting square can do, in its own coin: a leader running along its
        // own row, or leaving past its reach at an angle to the row, costs extra.
        private static double SquareCost(Ctx c, TTag n)
        {
            // When there is no row map or no two-point leader, nothing is charged. Outside square
            // mode, nothing is charged either unless SquareJudge allows it.
            if (c.RowMap == null || n.Leader == null || n.Leader.Count < 2
                || (!_inSquare && c.O != null && !c.O.SquareJudge)) return 0;
            var row = RowOf(c, n);
            double s = 0;
            // A leader that runs along its own row, and one past its reach that stays
            // angled, are both a wrong guess.
            if (row != null && TidyRows.Along(row, SrcId(n), n.Leader)) s += 150;
            if (PastTo(c, n))
            {
                var k = n.Leader[n.Leader.Count - 2];
                var a = n.Leader[n.Leader.Count - 1];
                // An angled final segment costs 50 plus 40 per unit of lean. A lean of 0.5 costs
                // 70.
                if (!TidyRows.Square(row, k, a)) s += 50 + 40 * TidyRows.Lean(row, k, a);
            }
            return s;
        }

        // The leader's own anchor and up to thirty other anchors of its target,
        // nearest first and taken at an even stride, each tried straight out of
        // its row at every stub length and landing.
        private static List<TTag> SquareCands(Ctx c, TTag me)
        {
            var outs = new List<TTag>();
            var row = RowOf(c, me);
            var dirs = new List<double[]>();                      // outward-from-the-node, in either direction
            if (row != null)
            {
                dirs.Add(new[] { -row.Uy, row.Ux });
                dirs.Add(new[] { row.Uy, -row.Ux });
            }
            else
            {
                dirs.Add(new[] { 0.0, 1.0 }); dirs.Add(new[] { 0.0, -1.0 });
                dirs.Add(new[] { 1.0, 0.0 }); dirs.Add(new[] { -1.0, 0.0 });
            }
            var nodes = new List<Anc> { me.Anchor };
            if (me.Target.Anchors != null && me.Target.Anchors.Count > 0)
            {
                var near = new List<Anc>(me.Target.Anchors);
                G.StableSort(near, delegate (Anc p, Anc q)
                {
                    return G.Dist(p.X, p.Y, me.Anchor.X, me.Anchor.Y).CompareTo(G.Dist(q.X, q.Y, me.Anchor.X, me.Anchor.Y));
                });
                // The stride spreads the picks over the whole sorted list instead of only the
                // closest few. If StackMin were 30 and the target had 90 anchors, the stride is 3
                // and indices 0, 3, 6 and so on are taken until 31 nodes are held. That count
                // includes the leader's own anchor, which is skipped if met again.
                int stride = Math.Max(1, near.Count / StackMin);
                for (int i = 0; i < near.Count && nodes.Count < StackMin + 1; i += stride)
                    if (!ReferenceEquals(near[i], me.Anchor)) nodes.Add(near[i]);
            }
            // Stubs run from LFrom out to twice Cap, so a square line is found even past the usual
            // reach.
            var stubs = new List<double> { c.LFrom, 0.5 * (c.LFrom + c.Stub), c.Stub, 0.5 * (c.Stub + c.Cap), c.Cap, 1.25 * c.Cap, 1.5 * c.Cap, 1.75 * c.Cap, 2 * c.Cap };
            var lands = new List<double> { c.Landing };
            // LandMin and LandMax are added only when they differ from Landing.
            if (c.LandMin > 0 && c.LandMin < c.Landing - 1e-9) lands.Add(c.LandMin);
            if (c.LandMax > c.Landing + 1e-9) lands.Add(c.LandMax);
            foreach (var node in nodes)
            {
                // Area anchors have no radius to clear. Plant anchors start the stub at their rim.
                double off = me.Target.Kind == "area" ? 0 : node.R;
                foreach (var d in dirs)
                    foreach (double s in stubs)
                    {
                        // A zero or negative stub from the settings is skipped.
                        if (s <= 0) continue;
                        double nx = node.X + (off + s) * d[0], ny = node.Y + (off + s) * d[1];
                        // a near-vertical direction may land on either side
                        var sides = Math.Abs(d[0]) <= 0.08748866352592401 * Math.Abs(d[1]) + 1e-9 ? new[] { 1, -1 } : new[] { d[0] > 0 ? 1 : -1 };
                        foreach (int side in sides)
                            foreach (double land in lands)
                            {
                                var a = Assemble(c, nx, ny, node, new Head { Mode = "bend", Fixed = true, Side = side, Land = land });
                                // Folded lines and lines that clip their own bubble are dropped.
                                if (a.Fold || a.Self) continue;
                                var t = me.Clone();
                                t.X = a.B.X; t.Y = a.B.Y; t.Side = a.S; t.Land = a.Land; t.Bend = a.K;
                                t.Anchor = node;
                                t.Leader = new List<Pt> { a.E, a.K, a.A };
                                // The candidate leaves any stack it belonged to.
                                t.Stack = null; t.Gathered = false; t.Packed = false; t.Hole = false; t.NoRoom = false;
                                t.How = "squared: straight out of its row";
                                outs.Add(t);
                            }
                    }
            }
            return outs;
        }

        // Move leaders that are not square to their row onto a square line where
        // one is found. Every guard is left where it is, so this still must lose
        // to a line that would touch more tags or cross more plants or areas.
        internal static int SquarePass(Ctx c, List<TTag> tags)
        {
            if (c.RowMap == null) return 0;
            SquareNote = "";
            int moved = 0;
            bool cross = c.O != null && c.O.SquareCross;
            for (int pass = 0; pass < 2; pass++)
            {
                int before = moved;
                // This snapshot only chooses which tags to visit. Each tag is judged again against
                // fresh bubbles below, because earlier moves in this pass shift the bubbles.
                var bubSnap = tags.ConvertAll(delegate (TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
                var idxs = new List<int>();
                for (int i = 0; i < tags.Count; i++) if (Movable(tags[i]) && Unsquare(c, tags[i])
                        && (!RedAt(c, tags, bubSnap, i) || (c.O != null && c.O.SquareRed))) idxs.Add(i);
                foreach (int i in idxs)
                {
                    c.Check();
                    var bubs = tags.ConvertAll(delegate (TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
                    var me = tags[i];
                    bool wasRed = RedAt(c, tags, bubs, i);
                    // A tag that was clear when picked can turn red after an earlier tag moved, so
                    // red is checked again here.
                    if (wasRed && !(c.O != null && c.O.SquareRed)) continue;            // a red tag stays as given
                    // An earlier move in this pass may already have left this leader square.
                    if (!Unsquare(c, me)) continue;
                    int eid = PlantsCrossed(c, me.Leader, me.Target);
                    int xid = AreasOf(c, me);
                    int held = LeaderHits(c, me.Leader, me.Target).Crowns;
                    var row = RowOf(c, me);
                    var cands = Candidates(c, me);
                    cands.AddRange(SquareCands(c, me));
                    // the floor it already keeps, which it must not lose
                    int wasTouch = 0;
                    if (wasRed)
                    {
                        _inSquare = true;
                        var here = Judge(c, tags, bubs, i, me, held, null);
                        _inSquare = false;
                        // If its present spot cannot even be judged, there is no floor to compare
                        // against, so the tag is left alone.
                        if (here == null) continue;
                        wasTouch = here.Touch;
                    }
                    Cand directBest = null; double directScore = 0;
                    var why = new int[7];
                    var ejects = new List<Cand>();
                    // These statics steer Judge and collect its refusal counts. They are reset in
                    // finally so a throw cannot leave square mode switched on for later callers.
                    _stackCross = cross ? 1 : 0; _inSquare = true;
                    // Refusal counts for this one tag go into a fresh array. The outer array is
                    // put back afterwards.
                    var whyS = _why; _why = new int[WhyNames.Length];
                    var whyHere = _why;
                    try
                    {
                        foreach (var cd in cands)
                        {
                            // Candidates() also returns angled lines, and only square ones are
                            // wanted here.
                            if (Unsquare(c, cd)) { why[0]++; continue; }                    // the sanity check
                            bool isSq = TidyRows.Square(row, cd.Leader[cd.Leader.Count - 2], cd.Leader[cd.Leader.Count - 1]);
                            var j = Judge(c, tags, bubs, i, cd, held, null);
                            if (j == null) { why[1]++; continue; }
                            if (j.Touch > wasTouch)
                            {
                                // touches more than before: kept aside when one movable tag
                                // alone is in the way, so that tag may be asked to step aside
                                why[2]++;
                                // Only a clear tag with exactly one movable blocker, and no extra
                                // plant or area crossings, is worth asking to step aside.
                                if (!wasRed && j.Touch == 1 && j.Blocker >= 0 && Movable(tags[j.Blocker])
                                    && PlantsCrossed(c, cd.Leader, cd.Target) <= eid
                                    && AreasOf(c, cd) <= xid + (cross && isSq ? 1 : 0)) ejects.Add(j);
                                continue;
                            }
                            if (j.Tight > 0 && !(c.O != null && c.O.SquareTight)) { why[3]++; continue; }  // no tighter than any accepted leader
                            if (PlantsCrossed(c, cd.Leader, cd.Target) > eid) { why[4]++; continue; }             // never cross more plants
                            int xj = AreasOf(c, cd);
                            if (xj > xid + (cross && isSq ? 1 : 0)) { why[5]++; continue; }                       // nor cross more areas
                            if (!ClearOfLanes(c, tags, bubs, i, cd)) { why[6]++; continue; }
                            // The extra areas are weighted by StackMin, and a line that is not
                            // square costs 20 more. For example, Cost 10 with one extra area and
                            // not square scores 10 + StackMin + 20.
                            double sc = j.Cost + StackMin * Math.Max(0, xj - xid) + (isSq ? 0 : 20);
                            // Fewer touches always wins first. The score only breaks ties between
                            // candidates with the same touch count.
                            if (directBest == null || j.Touch < directBest.Touch
                                || (j.Touch == directBest.Touch && sc < directScore))
                            { directBest = j; directScore = sc; }
                        }
                    }
                    finally { _stackCross = 0; _inSquare = false; _why = whyS; }
                    // ApplyNoWorse may still refuse the best line. The eject route is then tried.
                    bool went = directBest != null && ApplyNoWorse(c, tags, i, directBest.T);
                    // A null O allows ejecting by default.
                    if (!went && ejects.Count > 0 && (c.O == null || c.O.SquareEject))
                    {
                        if (MayMoveOthers(c)) went = Eject(c, tags, i, ejects, cross);
                    }
                    if (went) moved++;
                    SquareNote = SquareNote + me.Id + (went ? " moved" : (directBest != null ? " worse" : " none")) + " [look " + why[0] + " rule " + why[1] + " touch " + why[2] + " tight " + why[3] + " plants " + why[4] + " areas " + why[5] + " lanes " + why[6] + (went ? "" : " why " + string.Join(",", Array.ConvertAll(whyHere, delegate (int x) { return x.ToString(); }))) + "]; ";
                }
                // The second pass runs only if the first one moved something. There are never more
                // than two passes.
                if (moved == before) break;
            }
            return moved;
        }

        private static bool Eject(Ctx c, List<TTag> tags, int i, List<Cand> ejects, bool mayCross)
        {
            // The cheapest square lines are tried first.
            G.StableSort(ejects, delegate (Cand p, Cand q) { return p.Cost.CompareTo(q.Cost); });
            var done = new HashSet<int>();
            foreach (var j in ejects)
            {
                int k = j.Blocker;
                // At most three distinct blockers are tried. A blocker already tried for a cheaper
                // line is skipped.
                if (done.Count >= 3 || !done.Add(k)) continue;
                // judge the blocking tag against the square leader (one trial), then
                // ask whether it has a clean new home of its own
                var keep = tags[i];
                // The square line is put in place for the trial only. tags[i] is restored before
                // anything is applied.
                tags[i] = j.T;
                var trial = tags.ConvertAll(delegate (TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
                var o = tags[k];
                int eid = PlantsCrossed(c, o.Leader, o.Target);
                int xid = AreasOf(c, o);
                int held = LeaderHits(c, o.Leader, o.Target).Crowns;
                // A blocker that is already angled may take any candidate. A square one must stay
                // square.
                bool wasRed = Unsquare(c, o);                     // already angled: any candidate will do
                Cand best = null;
                foreach (var m in Candidates(c, o))
                {
                    if (!wasRed && Unsquare(c, m)) continue;      // one that is square must stay square
                    var jj = Judge(c, tags, trial, k, m, held, null);
                    // The blocker's new home must touch nothing and be no tighter than allowed.
                    if (jj == null || jj.Touch > 0 || jj.Tight > 0) continue;
                    if (PlantsCrossed(c, m.Leader, m.Target) > eid) continue;
                    if (AreasOf(c, m) > xid) continue;
                    if (!ClearOfLanes(c, tags, trial, k, m)) continue;   // its new home must not cross another leader
                    if (best == null || jj.Cost < best.Cost) best = jj;
                }
                tags[i] = keep;
                if (best == null) continue;
                best.T.How = "stepped aside for a square leader";
                // Both moves are applied together, so neither lands without the other.
                if (ApplyNoWorse(c, tags, new[] { new KeyValuePair<int, TTag>(i, j.T), new KeyValuePair<int, TTag>(k, best.T) }))
                    return true;
            }
            return false;
        }

        // Untangle: where two leaders cross, swap their two bulks (each keeps its
        // own node and takes the other's bulk), accepted only when fewer tags are
        // red around the pair, or as many and fewer leaders cross.
        internal static int Uncross(Ctx c, List<TTag> tags)
        {
            int swaps = 0;
            for (int pass = 0; pass < 4; pass++)
            {
                int before = swaps;
                // A tag without a leader gets an empty box, and the overlap test below skips it.
                var boxes = tags.ConvertAll(delegate (TTag t) { return t.Leader != null ? G.BBoxOf(t.Leader, 0) : new BoxD(); });
                for (int i = 0; i < tags.Count; i++)
                {
                    if (!Tradable(tags[i])) continue;
                    for (int j = i + 1; j < tags.Count; j++)
                    {
                        if (!Tradable(tags[j])) continue;
                        var a = boxes[i]; var b = boxes[j];
                        // A cheap box test runs before the segment crossing test.
                        if (a.X1 < b.X0 || b.X1 < a.X0 || a.Y1 < b.Y0 || b.Y1 < a.Y0) continue;
                        if (!LinesCross(tags[i].Leader, tags[j].Leader)) continue;
                        if (!TryTrade(c, tags, i, j)) continue;
                        swaps++;
                        boxes[i] = G.BBoxOf(tags[i].Leader, 0);
                        boxes[j] = G.BBoxOf(tags[j].Leader, 0);
                        // Tag i's leader has just changed, so its other pairings are left to the
                        // next pass.
                        break;                                            // move on to the next tag
                    }
                }
                // At most four passes run, and the loop stops as soon as a pass swaps nothing.
                if (swaps == before) break;
            }
            return swaps;
        }

        private static bool Tradable(TTag t)
        {
            // Traded() reads points 0, 1 and 2 directly, so exactly three points are required.
            return t != null && !t.Kept && t.Anchor != null && t.Leader != null && t.Leader.Count == 3;        // only a plain three-point leader
        }

        private static bool LinesCross(List<Pt> p, List<Pt> q)
        {
            // proper crossing of two polylines (shared endpoints at a node do not count)
            for (int i = 0; i + 1 < p.Count; i++)
                for (int j = 0; j + 1 < q.Count; j++)
                    if (G.SegsCross(p[i], p[i + 1], q[j], q[j + 1])) return true;
            return false;
        }

        // a's node with b's bulk
        private static TTag Traded(TTag a, TTag b)
        {
            var t = a.Clone();
            t.X = b.X; t.Y = b.Y; t.Side = b.Side; t.Land = b.Land; t.Bend = b.Bend;
            // The last point is the node end and stays with a. The bubble end and the knee come
            // from b.
            t.Leader = new List<Pt> { b.Leader[0], b.Leader[1], a.Leader[2] };
            t.Stack = b.Stack; t.Gathered = b.Gathered; t.Packed = b.Packed; t.Hole = b.Hole;
            return t;
        }

        private static bool Folds(Ctx c, TTag t)
        {
            var a = t.Leader[0]; var k = t.Leader[1]; var b = t.Leader[2];
            // The side comes from which way the bubble end sits from the knee. A vertical first
            // segment falls back to Side, then to 1.
            int sd = Math.Abs(a.X - k.X) > 1e-9 ? (a.X > k.X ? 1 : -1) : (t.Side != 0 ? t.Side : 1);
            double dx = k.X - b.X;
            // The knee-to-node segment folds when it runs back against that side by more than the
            // near-vertical threshold allows.
            if (sd * dx < 0 && Math.Abs(dx) > 0.08748866352592401 * Math.Abs(k.Y - b.Y) + 1e-9) return true;
            // either that, or the straight line clips its own bubble
            return G.Dist(k, b) > 1e-9 && G.GapSeg(BubAt(c, t.X, t.Y, null), b, k) < -1e-9;
        }

        // Is the trade safe and better? Both traded leaders must be shapeable, meet
        // no more crowns and break no more ranges, and the tags around the pair
        // must end up with fewer reds, or as many and fewer crossings.
        private static bool TryTrade(Ctx c, List<TTag> tags, int i, int j)
        {
            var ti = tags[i];
            var tj = tags[j];
            var a = Traded(ti, tj);
            var b = Traded(tj, ti);
            if (Folds(c, a) || Folds(c, b)) return false;       // not shapeable
            if (Bent(c, a) || Bent(c, b)) return false;
            // the swapped leaders may not meet more crowns than the two did before
            int crowns = LeaderHits(c, ti.Leader, ti.Target).Crowns + LeaderHits(c, tj.Leader, tj.Target).Crowns;
            if (LeaderHits(c, a.Leader, a.Target).Crowns + LeaderHits(c, b.Leader, b.Target).Crowns > crowns) return false;
            // nor may the swap break more ranges than before
            int rangeBits = RangeBreaks(c, StubOf(ti), LandOf(ti), IsStacked(ti)) + RangeBreaks(c, StubOf(tj), LandOf(tj), IsStacked(tj));
            if (RangeBreaks(c, StubOf(a), LandOf(a), IsStacked(a)) + RangeBreaks(c, StubOf(b), LandOf(b), IsStacked(b)) > rangeBits) return false;
            // bound everything the two trades could possibly change
            var box = G.BBoxOf(ti.Leader, 0);
            foreach (var lp in new[] { tj.Leader, a.Leader, b.Leader })
            {
                var bb = G.BBoxOf(lp, 0);
                box.X0 = Math.Min(box.X0, bb.X0); box.Y0 = Math.Min(box.Y0, bb.Y0);
                box.X1 = Math.Max(box.X1, bb.X1); box.Y1 = Math.Max(box.Y1, bb.Y1);
            }
            // The margin is twice the bubble half-size sum. Any tag whose leader or padded bubble
            // can reach the changed region is counted.
            double margin = 2 * (c.HW + c.HH);
            var near = new List<int>();
            for (int k = 0; k < tags.Count; k++)
            {
                // The pair itself is always counted.
                if (k == i || k == j) { near.Add(k); continue; }
                if (tags[k].Leader == null) continue;
                var s = tags[k];
                var bb = G.BBoxOf(s.Leader, 0);
                // The bubble's centre is offset by Dy from the tag's Y. The padded box uses the
                // same offset.
                double lx = Math.Min(bb.X0, s.X - c.HW - margin);
                double rx = Math.Max(bb.X1, s.X + c.HW + margin);
                double by = Math.Min(bb.Y0, s.Y + c.Dy - c.HH - margin);
                double ty = Math.Max(bb.Y1, s.Y + c.Dy + c.HH + margin);
                if (rx < box.X0 || box.X1 < lx || ty < box.Y0 || box.Y1 < by) continue;
                near.Add(k);
            }
            // count the red tags and the crossing leaders around the pair, then score
            // the two ways of drawing it with the real bubbles
            var bubs = tags.ConvertAll(delegate (TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
            int before = 0, beforeX = CrossPairs(tags, near);
            foreach (int k in near) if (RedAt(c, tags, bubs, k)) before++;
            // The swap is written into tags in place, so that RedAt and CrossPairs see it. It is
            // kept on success and undone below otherwise.
            tags[i] = a; tags[j] = b;
            bubs[i] = BubAt(c, a.X, a.Y, a.Id); bubs[j] = BubAt(c, b.X, b.Y, b.Id);
            int after = 0, afterX = CrossPairs(tags, near);
            foreach (int k in near) if (RedAt(c, tags, bubs, k)) after++;
            // Fewer reds wins. With equal reds, there must be fewer crossing pairs among the near
            // tags.
            if (after < before || (after == before && afterX < beforeX)) return true;
            tags[i] = ti; tags[j] = tj;
            return false;
        }

        private static bool RedAt(Ctx c, List<TTag> tags, List<Bub> bubs, int i)
        {
            bool fast = RedAt(c, tags, bubs, i, false);
            // With ScoreCheck set, a mismatch between the near scan and the full scan throws
            // instead of passing unnoticed.
            if (ScoreCheck && fast != RedAt(c, tags, bubs, i, true))
                throw new InvalidOperationException("the red judged from the near tags differs at " + tags[i].Id);
            return fast;
        }

        // The red on one tag. The normal way looks at the tags near it; `every`
        // is the scan of all of them, compared against it when ScoreCheck is set
        // so the cut cannot change an answer unnoticed.
        private static bool RedAt(Ctx c, List<TTag> tags, List<Bub> bubs, int i, bool every)
        {
            var m = bubs[i];
            // `every` turns the near list into null, which falls through to all indices. A null
            // from RedNear does the same.
            foreach (int j in (every ? (IEnumerable<int>)null : RedNear(c, tags, bubs, i))
                     ?? AllOf(tags.Count))
                if (j != i && G.GapBub(m, bubs[j]) < -1e-9) return true;
            double x, y, rw, rh; m.Box(out x, out y, out rw, out rh);
            foreach (var b in NearB(c, x, y, rw, rh))
                if (b.Owner != null && b.Owner.StartsWith("x#", StringComparison.Ordinal) && G.GapBub(m, b) < -1e-9) return true;
            return TouchesAnotherTag(c, tags, bubs, i, every);
        }

        private static int CrossPairs(List<TTag> tags, List<int> ids)
        {
            int n = 0;
            for (int a = 0; a < ids.Count; a++)
                for (int b = a + 1; b < ids.Count; b++)
                {
                    var p = tags[ids[a]].Leader;
                    var q = tags[ids[b]].Leader;
                    if (p != null && q != null && LinesCross(p, q)) n++;
                }
            return n;
        }

        // Every movable tag that is past its reach or not square to its row, with
        // the nearby spots that were offered to it and why each was turned down.
        internal static List<NearWhy> WhyNotCloser(Ctx c, List<TTag> tags)
        {
            var outs = new List<NearWhy>();
            var bubs = tags.ConvertAll(delegate (TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
            for (int i = 0; i < tags.Count; i++)
            {
                var t = tags[i];
                if (!Movable(t)) continue;
                var row = RowOf(c, t);
                // Past means the stub exceeds Cap by more than the RTol tolerance.
                bool past = StubOf(t) > c.Cap + RTol(c);
                bool leaned = row != null && !TidyRows.Square(row, t.Leader[t.Leader.Count - 2], t.Leader[t.Leader.Count - 1]);
                var stk = ColumnOf(c, tags, bubs, i);
                // Being at the end of a column is reported only for a tag that is also past.
                bool end = stk != null && (stk[0] == i || stk[1] == i) && past;
                if (!past && !leaned) continue;                        // nothing this pass could have left out
                var e = new NearWhy { I = i, Tag = t,
                    What = (past ? "past To" : "") + (leaned ? (past ? ", " : "") + "not square to its row" : "")
                        + (IsStacked(t) ? " (stacked)" : "") + (end ? " (end of a column)" : "") };
                foreach (var s in NearSpots(c, tags, bubs, i, row, stk))
                {
                    int by; var kind = s.How; s.How = t.How;
                    var why = FirstRefusal(c, tags, bubs, i, s, out by);
                    e.Tries.Add(new NearTry { T = s, Kind = kind, Why = why, Blocker = by, Reach = StubOf(s) });
                }
                outs.Add(e);
            }
            return outs;
        }

        private static int[] ColumnOf(Ctx c, List<TTag> tags, List<Bub> bubs, int i)
        {
            var m = bubs[i];
            int first = i, last = i, n = 1;
            // The walk goes toward +Y first, which gives `first`, then toward -Y, which gives
            // `last`.
            for (int dir = 1; dir >= -1; dir -= 2)
            {
                int cur = i;
                // Each direction stops after 60 steps, so a column cannot be walked forever.
                for (int guard = 0; guard < 60; guard++)
                {
                    int best = -1; double bestDy = double.MaxValue;
                    for (int k = 0; k < tags.Count; k++)
                    {
                        if (k == cur || tags[k].Leader == null) continue;
                        if (Math.Abs(bubs[k].X - bubs[cur].X) > BendTolDeg * c.HW) continue;
                        double d = (bubs[k].Y - bubs[cur].Y) * dir;
                        // The next bubble must be more than half a height away and less than two
                        // heights plus two gaps. The closest one that fits is taken.
                        if (d > c.HH * 0.5 && d < 2 * c.HH + 2 * c.BGap + 1e-9 && d < bestDy) { bestDy = d; best = k; }
                    }
                    if (best < 0) break;
                    cur = best; n++;
                }
                if (dir > 0) first = cur; else last = cur;
            }
            // A lone bubble is not a column.
            if (n < 2) return null;
            return new[] { first, last };
        }

        // The spots a stuck tag could move to: a square line at the usual
        // distances, a nearer spot in its own direction, and the free slot above
        // or below its own column or a nearby stacked column.
        private static List<TTag> NearSpots(Ctx c, List<TTag> tags, List<Bub> bubs, int i, TRow row, int[] col)
        {
            var me = tags[i];
            var node = me.Anchor;
            var o = new List<TTag>();
            var offs = me.Target.Kind == "area" ? 0 : node.R;
            // Only stubs up to Cap are offered, unlike SquareCands, which reaches out to twice
            // Cap.
            var stubs = new List<double> { c.LFrom, 0.5 * (c.LFrom + c.Stub), c.Stub, 0.5 * (c.Stub + c.Cap), c.Cap };
            var lands = new List<double> { c.Landing };
            if (c.LandMin > 0 && c.LandMin < c.Landing - 1e-9) lands.Add(c.LandMin);
            var dirs = new List<double[]>();
            // Here the directions are snapped to an axis, unlike SquareCands, which uses the raw
            // row normal.
            if (row != null) { dirs.Add(SnapAxis(-row.Uy, row.Ux)); dirs.Add(SnapAxis(row.Uy, -row.Ux)); }
            else { dirs.Add(new[] { 0.0, 1.0 }); dirs.Add(new[] { 0.0, -1.0 }); dirs.Add(new[] { 1.0, 0.0 }); dirs.Add(new[] { -1.0, 0.0 }); }
            foreach (var d in dirs)
                foreach (double s in stubs)
                {
                    var sides = Math.Abs(d[0]) <= 0.08748866352592401 * Math.Abs(d[1]) + 1e-9 ? new[] { 1, -1 } : new[] { d[0] > 0 ? 1 : -1 };
                    foreach (int sd in sides)
                        foreach (double land in lands)
                        {
                            var t = BuildAt(c, me, node, node.X + (offs + s) * d[0], node.Y + (offs + s) * d[1], sd, land,
                                "square, inside Leader Length");
                            if (t != null) o.Add(t);
                        }
                }
            var pk = me.Leader[me.Leader.Count - 2];
            var ak = me.Leader[me.Leader.Count - 1];
            double knee = G.Dist(pk, ak);
            // A zero-length last segment has no direction, so the nearer-spot family is skipped.
            if (knee > 1e-9)
            {
                double ex = (pk.X - ak.X) / knee, ey = (pk.Y - ak.Y) / knee;       // its own outward direction
                foreach (double s in stubs)
                {
                    // Only spots strictly nearer than the present knee are offered.
                    if (offs + s >= knee - 1e-9) continue;
                    foreach (double land in lands)
                    {
                        var t = BuildAt(c, me, node, node.X + (offs + s) * ex, node.Y + (offs + s) * ey,
                            me.Side != 0 ? me.Side : 1, land, "nearer, its own direction");
                        if (t != null) o.Add(t);
                    }
                }
            }
            var cols = new List<int[]>();
            if (col != null) cols.Add(col);
            for (int k = 0; k < tags.Count && cols.Count < 4; k++)
            {
                if (k == i || !IsStacked(tags[k])) continue;
                if (G.Dist(bubs[k].X, bubs[k].Y, node.X, node.Y) > 2 * c.Cap + c.LandMax + 2 * c.HW) continue;
                var kc = ColumnOf(c, tags, bubs, k);
                if (kc != null && !cols.Exists(delegate (int[] q) { return q[0] == kc[0]; })) cols.Add(kc);
            }
            foreach (var kc in cols)
                foreach (int end in new[] { 0, 1 })
                {
                    var ek = bubs[kc[end]];
                    int dir = end == 0 ? 1 : -1;
                    // Two gaps are tried: the plain bubble gap, and a gap that is 2% wider than
                    // the stack share.
                    foreach (double gap in new[] { 2 * c.HH + c.BGap, 2 * c.HH + StackShare * c.K * 1.02 })
                    {
                        // The bubble centre sits Dy off the tag's Y, so Dy is taken back out.
                        double ty = ek.Y + dir * gap - c.Dy;
                        double bxKeep = ek.X;
                        // The bubble lands on whichever side of the node the column stands.
                        int side = bxKeep >= node.X ? 1 : -1;
                        foreach (bool stretch in new[] { true, false })
                        {
                            var a = Assemble(c, bxKeep, ty, node, new Head { Mode = "keep", Side = side, Stretch = stretch, Land = c.Landing });
                            if (a.Fold || a.Self) continue;
                            // A stretched landing is kept only when it falls within
                            // LandMin..LandMax.
                            if (stretch && (a.Land < c.LandMin - 1e-9 || a.Land > c.LandMax + 1e-9)) continue;
                            var t = me.Clone();
                            t.X = a.B.X; t.Y = a.B.Y; t.Side = a.S; t.Land = a.Land; t.Bend = a.K;
                            t.Anchor = node;
                            t.Leader = new List<Pt> { a.E, a.K, a.A };
                            t.Stack = null; t.Gathered = false; t.Packed = false; t.Hole = false; t.NoRoom = false;
                            t.How = "the free slot " + (end == 0 ? "above" : "below") + " a column" + (col != null && kc == col ? " (its own)" : "");
                            o.Add(t);
                        }
                    }
                }
            return o;
        }
    }
}
