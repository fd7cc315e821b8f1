/*
 * Repairs the placement of labelled tags and their leaders. StackFix takes a red tag that overlaps
 * a twin in the same column and moves it to an end of the column, or slides part of the column to
 * make room. TidyPass moves legal tags whose stub runs past reach or whose leader crowds a
 * neighbour, but only when a local score improves. Stuck builds a text account of why red tags
 * found no spot. Judge is the shared gate: it refuses a spot through Why, which counts reasons in
 * the static _why array, or returns a Cand with touch counts and a cost. Callers set the static
 * crossing allowances before calling Judge and clear them in finally blocks.
 */
using System; using System.Collections.Generic; using System.Text;
namespace LandscapeSuite.Annotation.Tidy {
    internal static partial class TE {
        // Spots that put a tag into an existing column: one stacking pitch above or
        // below each placed tag, reached from its own plant or a few of its target's.
        private static List<TTag> ColumnSlots(Ctx c, TTag me, List<TTag> tags, int i) {
            List<TTag> slots = new List<TTag>();
            // Stacking pitch is 2·HH plus StackShare·K with 2% slack. For example, HH 5 and
            // StackShare·K 2 give 10 + 2.04 = 12.04.
            double pitch = 2d * c.HH + StackShare * c.K * 1.02;
            // This is the farthest a slot may lie from an anchor; slots beyond it are skipped for
            // that anchor in the loop below.
            double reach = 2d * c.Cap + c.LandMax + c.HW + me.Anchor.R;
            // The tag's own anchor goes first, so it is always tried even when the target has no
            // anchor list.
            List<Anc> anchors = new List<Anc>() { me.Anchor };
            if (me.Target.Anchors != null) {
                List<Anc> others = new List<Anc>(me.Target.Anchors);
                // Ranks the target's anchors by distance to the tag's own anchor. The stable sort
                // keeps anchors at equal distance in their listed order.
                G.StableSort<Anc>(others, (p, q) => G.Dist(p.X, p.Y, me.Anchor.X, me.Anchor.Y).CompareTo(G.Dist(q.X, q.Y, me.Anchor.X, me.Anchor.Y)));
                // Spreads at most six extra anchors across the sorted list. For example, 20
                // anchors give step 3 and indexes 0, 3, …, 18, and the loop stops once 7 anchors
                // are held. With fewer than 6 anchors every one is taken.
                int step = Math.Max(1, others.Count / 6);
                for (int k = 0; k < others.Count && anchors.Count < 7; k += step) {
                    // The own anchor is already first in the list. If the target lists it too, it
                    // sorts to distance zero and is skipped here by reference.
                    if (!ReferenceEquals(others[k], me.Anchor)) {
                        anchors.Add(others[k]);
                    }
                }
            }
            // Landing lengths to try. LandMin is added only when it is positive and shorter than
            // Landing, and LandMax only when longer, both with a 1e-9 tolerance, so equal values
            // never repeat.
            List<double> lands = new List<double>() { c.Landing };
            if (c.LandMin > 0d && c.LandMin < c.Landing - 1e-09) {
                lands.Add(c.LandMin);
            }
            if (c.LandMax > c.Landing + 1e-09) {
                lands.Add(c.LandMax);
            }
            // Only tags that already have a leader can form a column, and the tag being placed
            // (index i) is never its own neighbour.
            for (int l = 0; l < tags.Count; l++) {
                if (l == i || tags[l].Leader == null) {
                    continue;
                }
                TTag other = tags[l];
                foreach (int dir in new int[] { 1, -1 }) {
                    double x = other.X;
                    // Candidate label centre, one pitch above or below the other tag at the same
                    // x.
                    double y = other.Y + dir * pitch;
                    foreach (Anc anchor in anchors) {
                        if (G.Dist(x, y, anchor.X, anchor.Y) > reach) {
                            continue;
                        }
                        double dx = x - anchor.X;
                        // Inside HW of the anchor horizontally, both leader sides are tried;
                        // otherwise only the side matching dx's sign. For example, x 100, anchor.X
                        // 80 and HW 10 give dx 20, so side 1 only.
                        int[] sides = Math.Abs(dx) < c.HW ? new int[] { 1, -1 } : new int[] { dx > 0d ? 1 : -1 };
                        foreach (int side in sides) {
                            foreach (double land in lands) {
                                // The point handed to Assemble is pulled back toward the anchor by
                                // the landing plus HW, on the chosen side.
                                Asm asm = Assemble(c, x - side * (land + c.HW), y, anchor, new Head() { Mode = "bend", Fixed = true, Side = side, Land = land });
                                // Folded or self-crossing assemblies are dropped before any
                                // legality check.
                                if (asm.Fold || asm.Self) {
                                    continue;
                                }
                                // The clone keeps the tag's other fields. Position, side, landing
                                // and bend come from the assembly rather than from x and y, since
                                // the assembled B is what is drawn.
                                TTag slot = me.Clone();
                                slot.X = asm.B.X;
                                slot.Y = asm.B.Y;
                                slot.Side = asm.S;
                                slot.Land = asm.Land;
                                slot.Bend = asm.K;
                                slot.Anchor = anchor;
                                // Three-point leader, in the order E, K, A, with K also stored as
                                // the bend.
                                slot.Leader = new List<Pt>() { asm.E, asm.K, asm.A };
                                // Stacking and packing flags are cleared so the slot is judged as
                                // a fresh placement, not as a member of its old group.
                                slot.Stack = null;
                                slot.Gathered = false;
                                slot.Packed = false;
                                slot.Hole = false;
                                slot.NoRoom = false;
                                slot.How = "repaired: joined a column";
                                slots.Add(slot);
                            }
                        }
                    }
                }
            }
            // Empty when no tag has a leader or every assembly folds. The caller must judge each
            // slot itself, since none is checked against other tags here.
            return slots;
        }

        // Each tag's label box grown by its leader's extent, cached for one set of bubbles.
        private static BoxD[] BoxesOf(List<TTag> tags, List<Bub> bubs) {
            // The cache is keyed on the identity of the bubble list plus the tag count. If tags
            // move while the same list is reused, the stale boxes are returned, which is why the
            // callers rebuild bubs with ConvertAll after changes.
            if (ReferenceEquals(_boxFor, bubs) && _boxes != null && _boxes.Length == tags.Count) {
                return _boxes;
            }
            BoxD[] boxes = new BoxD[tags.Count];
            for (int k = 0; k < tags.Count; k++) {
                double x0, y0, x1, y1;
                // bubs must run parallel to tags: bubble k belongs to tag k.
                bubs[k].Box(out x0, out y0, out x1, out y1);
                List<Pt> leader = tags[k].Leader;
                if (leader != null) {
                    // The leader's point bounds, with no margin, are merged into the label box so
                    // that a neighbour scan sees the leader too.
                    BoxD lb = G.BBoxOf(leader, 0d);
                    x0 = Math.Min(x0, lb.X0);
                    y0 = Math.Min(y0, lb.Y0);
                    x1 = Math.Max(x1, lb.X1);
                    y1 = Math.Max(y1, lb.Y1);
                }
                boxes[k] = new BoxD(x0, y0, x1, y1);
            }
            _boxFor = bubs;
            _boxes = boxes;
            return boxes;
        }

        /// <summary>
        /// Runs Judge with a fresh refusal counter, so any counting the caller has in progress is
        /// left untouched and restored in finally, even if Judge throws.
        /// </summary>
        private static bool Legal(Ctx c, List<TTag> tags, List<Bub> bubs, int m, TTag n) {
            int[] saved = _why;
            _why = new int[WhyNames.Length];
            try {
                // The baseline crowns come from the tag's current leader, so a spot crossing more
                // crowns than now counts as extra crossings in Judge.
                bool ok = Judge(c, tags, bubs, m, n, LeaderHits(c, tags[m].Leader, tags[m].Target).Crowns, null) != null;
                if (!ok) {
                    // Every counted reason overwrites LastRefusal, so when several were counted
                    // the one with the highest index is reported.
                    for (int k = 0; k < _why.Length; k++) {
                        if (_why[k] > 0) {
                            LastRefusal = WhyNames[k];
                        }
                    }
                }
                return ok;
            } finally {
                _why = saved;
            }
        }

        /// <summary>
        /// Rebuilds a tag's leader so its label sits at (x, y), keeping its anchor. A zero side
        /// becomes 1 and a nonpositive landing falls back to c.Landing. Returns null when the
        /// assembly folds or crosses itself.
        /// </summary>
        private static TTag Reseat(Ctx c, TTag t, double x, double y) {
            int side = t.Side != 0 ? t.Side : 1;
            double land = t.Land > 0d ? t.Land : c.Landing;
            Asm asm = Assemble(c, x - side * (land + c.HW), y, t.Anchor, new Head() { Mode = "bend", Fixed = true, Side = side, Land = land });
            if (asm.Fold || asm.Self) {
                return null;
            }
            TTag moved = t.Clone();
            moved.X = asm.B.X;
            moved.Y = asm.B.Y;
            moved.Side = asm.S;
            moved.Land = asm.Land;
            moved.Bend = asm.K;
            moved.Leader = new List<Pt>() { asm.E, asm.K, asm.A };
            // The note is appended with "; " only when How already has text. For example, "moved"
            // becomes "moved; its stack made room", and an empty How becomes just the new phrase.
            moved.How = t.How + (string.IsNullOrEmpty(t.How) ? "" : "; ") + "its stack made room";
            return moved;
        }

        // A red tag overlapping a twin in the same column goes to either end of the
        // column, or the column slides to make room for it.
        internal static int StackFix(Ctx c, List<TTag> tags) {
            // At most one tag is moved per pass, because the scan stops at the first kept move,
            // and there are at most three passes. The result is therefore 0 to 3.
            int fixedCount = 0;
            StackNote = "";
            // For the whole run, _stackCross is added to the crossing allowance in Judge; the
            // finally block resets it to zero.
            _stackCross = c.O != null ? c.O.StackFixCross : 0;
            try {
                for (int pass = 0; pass < 3; pass++) {
                    // Bubbles are rebuilt each pass because the previous pass moved a tag. The new
                    // list also invalidates the BoxesOf cache.
                    List<Bub> bubs = tags.ConvertAll<Bub>(t => BubAt(c, t.X, t.Y, t.Id));
                    bool moved = false;
                    for (int h = 0; h < tags.Count && !moved; h++) {
                        if (!Movable(tags[h]) || !RedAt(c, tags, bubs, h)) {
                            continue;
                        }
                        int twin = -1;
                        for (int g = 0; g < tags.Count; g++) {
                            // The twin is the first other movable tag within 0.7·HW in x whose
                            // bubble overlaps (negative gap). It need not be red itself.
                            if (g != h && Movable(tags[g]) && Math.Abs(tags[g].X - tags[h].X) < 0.7 * c.HW && G.GapBub(bubs[h], bubs[g]) < 0d) {
                                twin = g;
                                break;
                            }
                        }
                        if (twin < 0) {
                            StackNote = StackNote + " #" + h.ToString() + " no twin;";
                            continue;
                        }
                        // The column grows transitively. Any movable tag within 0.7·HW of h in x
                        // and within 3.2·HH in y of any member joins, and the scan repeats until
                        // nothing joins. With HH 3, tags at y 0, 6 and 12 all join, 12 through 6.
                        List<int> column = new List<int>() { h };
                        double gather = 3.2 * c.HH;
                        bool grew = true;
                        while (grew) {
                            grew = false;
                            for (int s = 0; s < tags.Count; s++) {
                                if (column.Contains(s) || !Movable(tags[s]) || Math.Abs(tags[s].X - tags[h].X) > 0.7 * c.HW) {
                                    continue;
                                }
                                foreach (int member in column) {
                                    if (Math.Abs(tags[s].Y - tags[member].Y) < gather) {
                                        column.Add(s);
                                        grew = true;
                                        break;
                                    }
                                }
                            }
                        }
                        // Sorted by ascending Y, so column[0] is named bottom and the last member
                        // top.
                        column.Sort((p, q) => tags[p].Y.CompareTo(tags[q].Y));
                        double pitch = 2d * c.HH + StackShare * c.K * 1.02;
                        List<double> gaps = new List<double>();
                        // The pitch is raised to the median of the column's gaps wider than 2·HH,
                        // so a new end matches the existing spacing. Gaps 13, 15 and 20 give
                        // median 15, beating a default of 12.04. With an even count, Count/2 picks
                        // the upper middle.
                        for (int w = 1; w < column.Count; w++) {
                            double gap = tags[column[w]].Y - tags[column[w - 1]].Y;
                            if (gap > 2d * c.HH) {
                                gaps.Add(gap);
                            }
                        }
                        if (gaps.Count > 0) {
                            gaps.Sort();
                            pitch = Math.Max(pitch, gaps[gaps.Count / 2]);
                        }
                        double colX = tags[h].X;
                        double top = tags[column[column.Count - 1]].Y;
                        double bottom = tags[column[0]].Y;
                        StackNote = StackNote + " #" + h.ToString() + "+#" + twin.ToString() + " column of " + column.Count.ToString() + " pitch " + (pitch / c.K).ToString("0.0") + "mm:";
                        // Tries h first, then its twin. For each, it tries the top end and then
                        // the bottom end, at the x of h.
                        foreach (int who in new int[] { h, twin }) {
                            foreach (double endY in new double[] { top + pitch, bottom - pitch }) {
                                TTag spot = Reseat(c, tags[who], colX, endY);
                                bool legal = spot != null && Legal(c, tags, bubs, who, spot);
                                // Logs "folds" for a null reseat, "breaks:" plus the refusal name
                                // for an illegal spot, or "tried".
                                StackNote = StackNote + " end " + (endY > tags[who].Y ? "top" : "bottom") + ": " + (spot == null ? "folds" : !legal ? "breaks: " + LastRefusal : "tried") + ";";
                                if (!legal) {
                                    continue;
                                }
                                // Whether the move stays is left to ApplyMoves; a refused move is
                                // logged as "more red".
                                bool kept = ApplyMoves(c, tags, new KeyValuePair<int, TTag>[] { new KeyValuePair<int, TTag>(who, spot) });
                                StackNote += kept ? " kept;" : " more red;";
                                if (kept) {
                                    moved = true;
                                    break;
                                }
                            }
                            if (moved) {
                                break;
                            }
                            // Sliding other tags is allowed only when MayMoveOthers holds, which
                            // it does by default.
                            if (!MayMoveOthers(c)) {
                                continue;
                            }
                            // Dir 1 shifts members at or above ownY − 0.5·HH up by one pitch, and
                            // dir −1 shifts those at or below ownY + 0.5·HH down. The tag itself
                            // then takes ownY + dir·pitch. With ownY 50 and HH 5, sliding up moves
                            // members with Y ≥ 47.5.
                            double ownY = tags[who].Y;
                            int partner = who == h ? twin : h;
                            foreach (int dir in new int[] { 1, -1 }) {
                                List<KeyValuePair<int, TTag>> moves = new List<KeyValuePair<int, TTag>>();
                                bool allMove = true;
                                foreach (int member in column) {
                                    if (member == who || member == partner) {
                                        continue;
                                    }
                                    if (dir > 0 ? tags[member].Y < ownY - 0.5 * c.HH : tags[member].Y > ownY + 0.5 * c.HH) {
                                        continue;
                                    }
                                    // Preset so that a null Reseat logs "folds"; Legal overwrites
                                    // it only on a refusal.
                                    LastRefusal = "folds";
                                    // Each member keeps its own x and moves only in y.
                                    TTag shifted = Reseat(c, tags[member], tags[member].X, tags[member].Y + dir * pitch);
                                    // Each shifted member is judged against the unshifted layout
                                    // and the pass's bubbles, not against the other proposed
                                    // shifts. The combined result is left to ApplyMoves.
                                    if (shifted != null && !Legal(c, tags, bubs, member, shifted)) {
                                        shifted = null;
                                    }
                                    if (shifted == null) {
                                        allMove = false;
                                        break;
                                    }
                                    moves.Add(new KeyValuePair<int, TTag>(member, shifted));
                                }
                                // One member that cannot move abandons this direction, and nothing
                                // has been changed yet.
                                if (!allMove) {
                                    StackNote = StackNote + " slide " + (dir > 0 ? "up" : "down") + ": a member cannot move (" + LastRefusal + ");";
                                    continue;
                                }
                                TTag self = Reseat(c, tags[who], colX, ownY + dir * pitch);
                                if (self != null && !Legal(c, tags, bubs, who, self)) {
                                    self = null;
                                }
                                if (self == null) {
                                    continue;
                                }
                                moves.Add(new KeyValuePair<int, TTag>(who, self));
                                // The whole slide, with the tag itself last, goes to ApplyMoves as
                                // one batch.
                                bool kept = ApplyMoves(c, tags, moves);
                                StackNote = StackNote + " slide " + (dir > 0 ? "up" : "down") + " " + moves.Count.ToString() + " tags: " + (kept ? "kept" : "more red") + ";";
                                if (kept) {
                                    moved = true;
                                    break;
                                }
                            }
                            if (moved) {
                                break;
                            }
                        }
                        if (moved) {
                            fixedCount++;
                        }
                    }
                    // A pass with no kept move ends the loop early.
                    if (!moved) {
                        break;
                    }
                }
            } finally {
                _stackCross = 0;
            }
            return fixedCount;
        }

        private static double LastFor(Ctx c, TTag n, double normal, double relaxed) {
            // The relaxed limit applies only to the tag whose Id equals _crossTag, and only when
            // relaxed is positive; the negated test also rejects NaN. For example, normal 1 and
            // relaxed 1.5 give 1.5 for that tag and 1 for all others.
            if (!(relaxed > 0d) || _crossTag == null || n == null || n.Id != _crossTag) {
                return normal;
            }
            return Math.Max(normal, relaxed);
        }

        internal static double Stretch(Ctx c) {
            // The reach factor is 2 when OffPlants is set, otherwise 1, including when there is no
            // context or options.
            if (c == null || c.O == null || !c.O.OffPlants) {
                return 1d;
            }
            return 2d;
        }

        internal static bool StrictGap(Ctx c) {
            // False without options, so strict gaps are opt-in.
            return c != null && c.O != null && c.O.RepairStrictGap;
        }

        internal static bool MayMoveOthers(Ctx c) {
            // True when there is no context or options, so moving other tags is opt-out.
            return c == null || c.O == null || c.O.MakeRoom;
        }

        internal static int LastResort(Ctx c, List<TTag> tags, int extra, int order) {
            // The extra crossing allowance is held only while Repair runs in mode 2. The finally
            // block clears it and _crossTag, so later Judge calls get no allowance left over from
            // this run.
            _crossExtra = extra;
            try {
                return Repair(c, tags, 2, order);
            } finally {
                _crossExtra = 0;
                _crossTag = null;
            }
        }

        private static double LaneGap(Ctx c) {
            // Zero disables the lane checks: LanePair and LaneBad return false for a lane of zero
            // or less.
            if (c.O == null || !c.O.RepairLane) {
                return 0d;
            }
            return c.SGap + c.Ch;
        }

        // 0 for a vertical last leg, 1 for a horizontal one.
        private static double Slant(TTag t) {
            if (t.Leader == null || t.Leader.Count < 3) {
                return 0d;
            }
            Pt a = t.Leader[t.Leader.Count - 2];
            Pt b = t.Leader[t.Leader.Count - 1];
            // atan2(|dx|, |dy|) lies in [0, π/2], so dividing by π/2 maps it to 0..1. A 45° last
            // leg gives 0.5. Leaders with fewer than three points count as 0.
            return Math.Atan2(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)) / (Math.PI / 2);
        }

        private static bool PastTo(Ctx c, TTag t) {
            // Stacked tags never count as past reach, whatever their stub.
            return !IsStacked(t) && StubOf(t) > c.Cap + RTol(c);
        }

        /// <summary>
        /// True when either bubble lies within lane of the other's leader without touching it. A
        /// negative gap is a touch, which Judge counts separately.
        /// </summary>
        private static bool LanePair(TTag a, Bub ba, TTag b, Bub bb, double lane) {
            if (lane <= 0d) {
                return false;
            }
            List<Pt> leaderA = a.Leader;
            List<Pt> leaderB = b.Leader;
            if (leaderA != null) {
                for (int s = 0; s + 1 < leaderA.Count; s++) {
                    double gap = G.GapSeg(bb, leaderA[s], leaderA[s + 1]);
                    if (gap >= 0d && gap < lane) {
                        return true;
                    }
                }
            }
            if (leaderB != null) {
                for (int s = 0; s + 1 < leaderB.Count; s++) {
                    double gap = G.GapSeg(ba, leaderB[s], leaderB[s + 1]);
                    if (gap >= 0d && gap < lane) {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool LaneBad(Ctx c, List<TTag> tags, List<Bub> bubs, int i, double lane) {
            if (lane <= 0d) {
                return false;
            }
            BoxD[] boxes = BoxesOf(tags, bubs);
            BoxD own = boxes[i];
            for (int e = 0; e < tags.Count; e++) {
                if (e == i) {
                    continue;
                }
                BoxD box = boxes[e];
                // A cheap box test: neighbours whose extended boxes lie farther than lane away on
                // either axis are skipped before the segment checks.
                if (box.X1 < own.X0 - lane || box.X0 > own.X1 + lane || box.Y1 < own.Y0 - lane || box.Y0 > own.Y1 + lane) {
                    continue;
                }
                if (LanePair(tags[i], bubs[i], tags[e], bubs[e], lane)) {
                    return true;
                }
            }
            return false;
        }

        // Moves legal tags whose stub runs past reach, or whose leader runs too close
        // to a neighbour, to an untouched spot when that makes the neighbourhood better.
        internal static int TidyPass(Ctx c, List<TTag> tags) {
            // Two passes at most; the second runs only if the first moved something.
            double lane = LaneGap(c);
            int done = 0;
            for (int pass = 0; pass < 2; pass++) {
                int before = done;
                List<Bub> bubs = tags.ConvertAll<Bub>(t => BubAt(c, t.X, t.Y, t.Id));
                List<int> untidy = new List<int>();
                for (int j = 0; j < tags.Count; j++) {
                    // Only movable, non-red tags that are past reach or crowding a lane are
                    // listed. Red tags are left to the other repairs.
                    if (Movable(tags[j]) && !RedAt(c, tags, bubs, j) && (PastTo(c, tags[j]) || LaneBad(c, tags, bubs, j, lane))) {
                        untidy.Add(j);
                    }
                }
                foreach (int l in untidy) {
                    // Before each tag, the context check runs and the test hook is called when it
                    // is set.
                    c.Check();
                    LandscapeSuite.Core.TestSeam.TidyPolishTick?.Invoke(c, tags, "tidy pass");
                    // Bubbles are rebuilt and the tag re-tested, since an earlier move in this
                    // pass may have turned it red or cleared its problem.
                    bubs = tags.ConvertAll<Bub>(t => BubAt(c, t.X, t.Y, t.Id));
                    if (RedAt(c, tags, bubs, l)) {
                        continue;
                    }
                    if (!PastTo(c, tags[l]) && !LaneBad(c, tags, bubs, l, lane)) {
                        continue;
                    }
                    int crowns = LeaderHits(c, tags[l].Leader, tags[l].Target).Crowns;
                    Cand best = null;
                    foreach (TTag spot in Candidates(c, tags[l])) {
                        Cand cand = Judge(c, tags, bubs, l, spot, crowns, null);
                        if (cand == null || cand.Touch > 0) {
                            continue;
                        }
                        // The best spot has no touches, then the fewest amber marks, then the
                        // lowest cost. On a tie the first spot found is kept.
                        if (best == null || cand.Amber < best.Amber || cand.Amber == best.Amber && cand.Cost < best.Cost) {
                            best = cand;
                        }
                    }
                    if (best != null && ApplyTidy(c, tags, l, best.T, lane)) {
                        done++;
                    }
                }
                if (done == before) {
                    break;
                }
            }
            return done;
        }

        /// <summary>
        /// Accepts a new placement only when it improves its neighbourhood. A bent placement is
        /// refused outright.
        /// </summary>
        private static bool ApplyTidy(Ctx c, List<TTag> tags, int i, TTag ni, double lane) {
            if (Bent(c, ni)) {
                return false;
            }
            TTag old = tags[i];
            BoxD area = G.BBoxOf(old.Leader, 0d);
            BoxD next = G.BBoxOf(ni.Leader, 0d);
            area.X0 = Math.Min(area.X0, next.X0);
            area.Y0 = Math.Min(area.Y0, next.Y0);
            area.X1 = Math.Max(area.X1, next.X1);
            area.Y1 = Math.Max(area.Y1, next.Y1);
            // The area is the union of the old and new leader boxes, grown by a margin covering a
            // label's width and height, the label's vertical offset Dy, and the lane.
            double margin = 2d * (c.HW + c.HH) + Math.Abs(c.Dy) + lane;
            area.X0 -= margin;
            area.Y0 -= margin;
            area.X1 += margin;
            area.Y1 += margin;
            List<int> near = new List<int>();
            for (int l = 0; l < tags.Count; l++) {
                if (l == i) {
                    // The moved tag is always in the neighbourhood. Other tags are included only
                    // when they have a leader.
                    near.Add(l);
                    continue;
                }
                TTag other = tags[l];
                if (other.Leader == null) {
                    continue;
                }
                BoxD lb = G.BBoxOf(other.Leader, 0d);
                double x0 = Math.Min(lb.X0, other.X - c.HW);
                double x1 = Math.Max(lb.X1, other.X + c.HW);
                // A label's vertical extent is Y + Dy ± HH, matching the offset used in the
                // margin.
                double y0 = Math.Min(lb.Y0, other.Y + c.Dy - c.HH);
                double y1 = Math.Max(lb.Y1, other.Y + c.Dy + c.HH);
                if (!(x1 < area.X0) && !(x0 > area.X1) && !(y1 < area.Y0) && !(y0 > area.Y1)) {
                    near.Add(l);
                }
            }
            // Red tags, touching pairs, then lane crowding, reach and slant.
            Func<List<Bub>, double[]> score = bubs => {
                int red = 0;
                foreach (int u in near) {
                    if (RedAt(c, tags, bubs, u)) {
                        red++;
                    }
                }
                int lanePairs = 0;
                for (int x = 0; x < near.Count; x++) {
                    for (int y = x + 1; y < near.Count; y++) {
                        if (LanePair(tags[near[x]], bubs[near[x]], tags[near[y]], bubs[near[y]], lane)) {
                            lanePairs++;
                        }
                    }
                }
                return new double[] { red, TouchPairs(c, tags, bubs, near), lanePairs * 10 + (PastTo(c, tags[i]) ? 5 : 0) + 2d * Slant(tags[i]) };
            };
            double[] was = score(tags.ConvertAll<Bub>(t => BubAt(c, t.X, t.Y, t.Id)));
            // The caller's list is changed in place and restored below when the score does not
            // improve.
            tags[i] = ni;
            double[] now = score(tags.ConvertAll<Bub>(t => BubAt(c, t.X, t.Y, t.Id)));
            // Red count and touching pairs must not rise, and the tidiness score must fall by more
            // than 1e-9. An equal score is rejected.
            if (now[0] <= was[0] && now[1] <= was[1] && now[2] < was[2] - 1e-09) {
                return true;
            }
            tags[i] = old;
            return false;
        }

        private static Cand Why(int k) {
            // Counts reason k only while counting is active (_why is non-null). It returns null so
            // that Judge can refuse in one statement.
            if (_why != null) {
                _why[k]++;
            }
            return null;
        }

        // A readable account of why red tags found no spot.
        internal static string Stuck(Ctx c, List<TTag> tags) {
            // Runs two sweeps over the movable red tags. The first judges every candidate spot,
            // counting legal spots by how many tags they touch and noting the single tag in the
            // way. The second looks only at spots that cross more crowns, with the crossing limit
            // lifted.
            List<Bub> bubs = tags.ConvertAll<Bub>(t => BubAt(c, t.X, t.Y, t.Id));
            _why = new int[WhyNames.Length];
            int red = 0;
            int tried = 0;
            int clear = 0;
            int touchOne = 0;
            int touchMore = 0;
            int noSpot = 0;
            Dictionary<int, int> blockers = new Dictionary<int, int>();
            List<string> redList = new List<string>();
            try {
                for (int o = 0; o < tags.Count; o++) {
                    if (!Movable(tags[o]) || !RedAt(c, tags, bubs, o)) {
                        continue;
                    }
                    red++;
                    int crowns = LeaderHits(c, tags[o].Leader, tags[o].Target).Crowns;
                    int legal = 0;
                    redList.Add(o.ToString() + ":" + tags[o].Target.Kind + (tags[o].Kept ? "(kept)" : "") + "@" + tags[o].X.ToString("0.0") + "," + tags[o].Y.ToString("0.0"));
                    // With RepairLast set, each red tag gets that extra crossing allowance while
                    // its own spots are judged, the same relaxation LastFor applies to reach and
                    // cover.
                    if (c.O != null && c.O.RepairLast > 0) {
                        _crossTag = tags[o].Id;
                        _crossExtra = c.O.RepairLast;
                    }
                    try {
                        foreach (TTag spot in Candidates(c, tags[o])) {
                            tried++;
                            Cand cand = Judge(c, tags, bubs, o, spot, crowns, null);
                            if (cand == null) {
                                continue;
                            }
                            legal++;
                            if (cand.Touch == 0) {
                                clear++;
                            } else if (cand.Touch == 1) {
                                touchOne++;
                            } else {
                                touchMore++;
                            }
                            if (cand.Touch == 1 && cand.Blocker >= 0) {
                                int seen;
                                // For a blocker not seen before, TryGetValue leaves seen at 0, so
                                // the count starts at 1.
                                blockers.TryGetValue(cand.Blocker, out seen);
                                blockers[cand.Blocker] = seen + 1;
                            }
                        }
                    } finally {
                        _crossTag = null;
                        _crossExtra = 0;
                    }
                    if (legal == 0) {
                        noSpot++;
                    }
                }
                StringBuilder sb = new StringBuilder();
                sb.Append(red.ToString() + " red tags, " + tried.ToString() + " spots tried, " + noSpot.ToString() + " with no legal spot at all; legal spots touching 0 / 1 / 2+ tags: " + clear.ToString() + " / " + touchOne.ToString() + " / " + touchMore.ToString() + "; refused:");
                for (int v = 0; v < WhyNames.Length; v++) {
                    if (_why[v] > 0) {
                        sb.Append(" " + WhyNames[v] + " " + _why[v].ToString() + ";");
                    }
                }
                // The refusal counts are reset so that the second sweep's reasons are reported
                // separately, after "other refusals then".
                _why = new int[WhyNames.Length];
                SortedDictionary<int, int[]> byExtra = new SortedDictionary<int, int[]>();
                int morePlants = 0;
                for (int w = 0; w < tags.Count; w++) {
                    if (!Movable(tags[w]) || !RedAt(c, tags, bubs, w)) {
                        continue;
                    }
                    int crowns = LeaderHits(c, tags[w].Leader, tags[w].Target).Crowns;
                    int plants = PlantsCrossed(c, tags[w].Leader, tags[w].Target);
                    foreach (TTag spot in Candidates(c, tags[w])) {
                        int spotCrowns = LeaderHits(c, spot.Leader, spot.Target).Crowns;
                        // Only spots crossing more crowns than the current leader are examined.
                        // Those also crossing more plants are counted and skipped without judging.
                        if (spotCrowns <= crowns) {
                            continue;
                        }
                        if (PlantsCrossed(c, spot.Leader, spot.Target) > plants) {
                            morePlants++;
                            continue;
                        }
                        _crossTag = tags[w].Id;
                        // With 999 as the extra allowance, the crown count check in Judge passes
                        // for this tag. The plant check and every other rule still apply.
                        _crossExtra = 999;
                        Cand cand;
                        try {
                            cand = Judge(c, tags, bubs, w, spot, crowns, null);
                        } finally {
                            _crossTag = null;
                            _crossExtra = 0;
                        }
                        if (cand == null) {
                            continue;
                        }
                        // Extra crowns are capped at 5 for bucketing: a spot with 7 crowns against
                        // 1 now lands in bucket 5, printed as "+5+".
                        int extra = Math.Min(5, spotCrowns - crowns);
                        int[] counts;
                        if (!byExtra.TryGetValue(extra, out counts)) {
                            byExtra[extra] = counts = new int[3];
                        }
                        counts[cand.Touch == 0 ? 0 : cand.Touch == 1 ? 1 : 2]++;
                    }
                }
                sb.Append(" | refused for crossing: " + morePlants.ToString() + " cross more PLANTS; by extra AREAS (touching 0/1/2+):");
                foreach (KeyValuePair<int, int[]> pair in byExtra) {
                    sb.Append(" +" + pair.Key.ToString() + (pair.Key == 5 ? "+" : "") + ": " + pair.Value[0].ToString() + "/" + pair.Value[1].ToString() + "/" + pair.Value[2].ToString() + ";");
                }
                sb.Append(" | red: " + string.Join(" ", redList.ToArray()) + " | the one tag in the way (spots):");
                // Each tag that was the only obstacle for some spot, with its state and the number
                // of spots it blocked.
                foreach (KeyValuePair<int, int> pair in blockers) {
                    TTag at = tags[pair.Key];
                    sb.Append(" #" + pair.Key.ToString() + " " + at.Target.Kind + (at.Kept ? " KEPT" : "") + (Movable(at) ? "" : " fixed") + (PastTo(c, at) ? " past-To" : "") + (IsStacked(at) ? " stacked" : "") + " stub " + (StubOf(at) / c.K).ToString("0") + "mm @" + at.X.ToString("0.0") + "," + at.Y.ToString("0.0") + " (" + pair.Value.ToString() + ");");
                }
                sb.Append(" (other refusals then:");
                for (int v = 0; v < WhyNames.Length; v++) {
                    if (_why[v] > 0) {
                        sb.Append(" " + WhyNames[v] + " " + _why[v].ToString() + ";");
                    }
                }
                sb.Append(")");
                return sb.ToString();
            } finally {
                // Nulling _why stops Why from counting once the report is built.
                _why = null;
            }
        }

        // Null when the spot is refused; otherwise how many tags it touches or crowds, and its cost.
        private static Cand Judge(Ctx c, List<TTag> tags, List<Bub> bubs, int i, TTag n, int crownsNow, List<Pt> origLeader = null) {
            if (Bent(c, n)) {
                return Why(9);
            }
            Bub bub = BubAt(c, n.X, n.Y, n.Id);
            double x0, y0, x1, y1;
            bub.Box(out x0, out y0, out x1, out y1);
            BoxD bounds = c.B;
            if (x0 < bounds.X0 || x1 > bounds.X1 || y0 < bounds.Y0 || y1 > bounds.Y1) {
                return Why(0);
            }
            // The reach limit is Stretch, widened to RepairLastReach for the _crossTag tag when
            // that is larger.
            if (RangeBreaks(c, StubOf(n), LandOf(n), IsStacked(n), LastFor(c, n, Stretch(c), c.O != null ? c.O.RepairLastReach : 0d)) > 0) {
                return Why(1);
            }
            bool pastTo = PastTo(c, n);
            // Judge marks n.How with RangeWords once, even when the spot is refused later.
            if (pastTo && (n.How ?? "").IndexOf(RangeWords, StringComparison.Ordinal) < 0) {
                n.How += RangeWords;
            }
            List<Pt> leader = n.Leader;
            // Clearance is the larger of BGap + SGap + Ch and 2·Ch + LineEps.
            double clearance = Math.Max(c.BGap + c.SGap + c.Ch, 2d * c.Ch + LineEps(c));
            JSpot look = JLook(c, n, bub, x0, y0, x1, y1, clearance);
            if (look.First >= 0) {
                return Why(look.First);
            }
            int crowns = look.Crowns;
            int extra = crowns - crownsNow;
            if (extra > 0) {
                // Allowed extra crowns are RepairCross, plus _crossExtra for the _crossTag tag (or
                // for every tag when RepairLastPushed is set), plus _stackCross. For example, with
                // only _stackCross 1, one extra crown passes and two are refused.
                int allowed = (c.O != null ? c.O.RepairCross : 0) + (_crossTag != null && (n.Id == _crossTag || c.O != null && c.O.RepairLastPushed) ? _crossExtra : 0) + _stackCross;
                if (allowed <= 0 || extra > allowed) {
                    return Why(5);
                }
                // Plants must not exceed those crossed by origLeader when it is given, or else by
                // the tag's current leader.
                if (JPlants(c, look, n) > PlantsCrossed(c, origLeader ?? tags[i].Leader, n.Target)) {
                    return Why(5);
                }
            }
            BoxD leaderBox = G.BBoxOf(leader, 0d);
            if (JXHit(c, look, x0, y0, x1, y1, clearance, leaderBox)) {
                return Why(6);
            }
            double cover = look.Cov;
            if (cover > LastFor(c, n, CoverMax, c.O != null ? c.O.RepairLastCover : 0d) + 1e-09) {
                return Why(7);
            }
            Cand cand = new Cand() { T = n, Crowns = crowns, Amber = pastTo ? 1 : 0, Extra = Math.Max(0, extra) };
            // Neighbours whose cached boxes miss the label plus leader bounds, grown by clearance,
            // cannot touch and are skipped.
            double sx0 = Math.Min(x0, leaderBox.X0) - clearance;
            double sy0 = Math.Min(y0, leaderBox.Y0) - clearance;
            double sx1 = Math.Max(x1, leaderBox.X1) + clearance;
            double sy1 = Math.Max(y1, leaderBox.Y1) + clearance;
            BoxD[] boxes = BoxesOf(tags, bubs);
            double minGap = c.O != null ? c.O.RepairMinGapMm * c.K : 0d;
            bool tooClose = false;
            double lane = LaneGap(c);
            bool columns = c.O != null && c.O.RepairColumns;
            double share = StackShare * c.K;
            for (int k = 0; k < tags.Count; k++) {
                if (k == i) {
                    continue;
                }
                BoxD box = boxes[k];
                if (box.X1 < sx0 || box.X0 > sx1 || box.Y1 < sy0 || box.Y0 > sy1) {
                    continue;
                }
                TTag other = tags[k];
                Bub otherBub = bubs[k];
                bool touch = false;
                bool tight = false;
                double gap = G.GapBub(bub, otherBub);
                // With columns on, a neighbour at least one stacking share away and nearly aligned
                // in x counts as stacked. Its bubble gap then makes it neither tight nor too
                // close, though the leader checks below still apply.
                bool stacked = columns && gap >= share - 1e-09 && Math.Abs(bub.X - otherBub.X) < BendTolDeg * c.HW;
                if (gap < 0d) {
                    touch = true;
                } else if (!stacked) {
                    if (gap < c.BGap) {
                        tight = true;
                    }
                    if (gap < minGap) {
                        tooClose = true;
                    }
                }
                // Checks this spot's leader segments against the neighbour's bubble and leader,
                // stopping once a touch is found.
                for (int s = 0; s + 1 < leader.Count && !touch; s++) {
                    double segGap = G.GapSeg(otherBub, leader[s], leader[s + 1]);
                    if (segGap < Graze(c)) {
                        touch = true;
                    } else {
                        if (segGap < c.SGap) {
                            tight = true;
                        }
                        if (segGap < 0.5 * minGap || segGap < lane) {
                            tooClose = true;
                        }
                    }
                    if (other.Leader != null) {
                        for (int t = 0; t + 1 < other.Leader.Count; t++) {
                            // Leaders sharing a rail are tested only for a true crossing.
                            // Otherwise LeadersMeet is told which segments are the last of each
                            // leader.
                            if (ShareRail(n, other) ? G.SegsCross(leader[s], leader[s + 1], other.Leader[t], other.Leader[t + 1]) : LeadersMeet(c, leader[s], leader[s + 1], s + 2 == leader.Count, other.Leader[t], other.Leader[t + 1], t + 2 == other.Leader.Count)) {
                                touch = true;
                                break;
                            }
                        }
                    }
                }
                // Checks the spot's bubble against the neighbour's leader, if the leader did not
                // already touch.
                if (!touch && other.Leader != null) {
                    for (int t = 0; t + 1 < other.Leader.Count; t++) {
                        double barGap = G.GapSeg(bub, other.Leader[t], other.Leader[t + 1]);
                        if (barGap < Graze(c)) {
                            touch = true;
                            break;
                        }
                        if (barGap < c.SGap) {
                            tight = true;
                        }
                        if (barGap < 0.5 * minGap || barGap < lane) {
                            tooClose = true;
                        }
                    }
                }
                if (touch) {
                    cand.Touch++;
                    // Blocker holds the index of the only touching neighbour; a second touch sets
                    // it to -1.
                    cand.Blocker = cand.Touch == 1 ? k : -1;
                } else if (tight) {
                    cand.Tight++;
                }
            }
            // Tight neighbours refuse the spot only in strict mode, but tooClose always refuses
            // it.
            if (cand.Tight > 0 && c.O != null && c.O.RepairStrictGap) {
                return Why(8);
            }
            if (tooClose) {
                return Why(8);
            }
            double stub = StubOf(n);
            // Touches are not in the cost; callers weigh Touch separately. For example, one tight
            // neighbour and a stub one D off the target, all else zero, cost 40 + 4 plus
            // SquareCost.
            cand.Cost = cand.Tight * 40 + cand.Amber * 60 + cand.Crowns * 80 + Math.Max(0, extra) * 60 + Math.Abs(stub - c.Stub) / c.D * 4d + Math.Abs(n.Land - c.Landing) / c.D * 2d + cover * 50d + (c.O != null ? c.O.RepairStraight : 0d) * Slant(n) + SquareCost(c, n);
            return cand;
        }
    }
}
