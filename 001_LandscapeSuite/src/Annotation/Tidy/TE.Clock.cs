/*
 * Keeps one shared run clock in static fields: a deadline, the budget in seconds, an optional
 * "enough" callback, a sticky late flag and an abort predicate. Callers set it up with Begin, or
 * copy it across with Clock and Join, and clear it with End in a finally block. Within installs a
 * temporary abort predicate. The remaining methods turn finished tags into output records and
 * score layouts by counting unclear tags, crossings, overlaps and cover. Some counts are
 * recomputed in full and some are kept per tag in a cache on the context, and the checks for
 * gathering and rows build on those counts.
 */
using System;
using System.Collections.Generic;
namespace LandscapeSuite.Annotation.Tidy
{
    internal static partial class TE
    {
        // Checks that the nearest-neighbour search for a row turn finds the same
        // inliers and direction as the full search did.
        private static void RowsTurnCheck(List<Tgt> pool, int i, PoolGrid pg, double tol,
                                          List<Tgt> inl0, Pt u0, List<Tgt> wantInl, Pt wantU)
        {
            // The search starts from the given inliers and direction. A candidate replaces them
            // only with strictly more inliers, and at least 3, so on a tie the earlier pick stays.
            List<Tgt> best = inl0;
            Pt bestU = u0;
            Tgt a = pool[i];
            foreach (int f in Nearest(pool, i, 6))
            {
                // Neighbours at or below index i are skipped, so each pair is tried only from its
                // lower-index end.
                if (f <= i)
                    continue;
                Tgt h = pool[f];
                double len = G.Dist(a.X, a.Y, h.X, h.Y);
                // Coincident points give no direction, and skipping them avoids dividing by a
                // near-zero length.
                if (len < 1e-6)
                    continue;
                Pt u = new Pt((h.X - a.X) / len, (h.Y - a.Y) / len);
                // The test is the cross product of the offset with the unit direction, which is
                // the perpendicular distance from the line through a. For example, with u=(1,0)
                // and offset (5,0.3) the value is |5·0 − 0.3·1| = 0.3, an inlier when tol ≥ 0.3.
                List<Tgt> inl = pool.FindAll(q => Math.Abs((q.X - a.X) * u.Y - (q.Y - a.Y) * u.X) <= tol);
                if (inl.Count >= 3 && (best == null || inl.Count > best.Count))
                {
                    best = inl;
                    bestU = u;
                }
            }
            // Directions are compared with exact Equals rather than a tolerance, and inliers must
            // match as sets of the same size.
            bool same = (best == null) == (wantInl == null)
                        && bestU.X.Equals(wantU.X) && bestU.Y.Equals(wantU.Y)
                        && (best == null || best.Count == wantInl.Count && best.TrueForAll(q => wantInl.Contains(q)));
            // The inliers must also match element by element by reference, so both searches must
            // list them in the same order.
            for (int l = 0; same && best != null && l < best.Count; l++)
                same = ReferenceEquals(best[l], wantInl[l]);
            if (!same)
                throw new InvalidOperationException("FindRows' turn by distance differs at " + a.Id);
        }

        internal static void Begin(double seconds, Func<bool> enough = null)
        {
            // A zero or negative budget means no deadline: with MaxValue, Late and PastRescue
            // never fire on time alone.
            _deadline = seconds > 0 ? DateTime.UtcNow.AddSeconds(seconds) : DateTime.MaxValue;
            // Clears the sticky late flag so lateness from an earlier run does not carry into this
            // one.
            _late = false;
            _secs = seconds;
            _enough = enough;
        }

        internal static bool Enough()
        {
            try
            {
                // An exception from the callback counts as "not enough", so a failing callback
                // never stops the work.
                return _enough != null && _enough();
            }
            catch
            {
                return false;
            }
        }

        internal static ClockState Clock()
        {
            // The snapshot holds the deadline, the budget and the callback, but not the late flag
            // or the abort predicate.
            return new ClockState { Deadline = _deadline, Secs = _secs, Enough = _enough };
        }

        internal static void Join(ClockState s)
        {
            // A null state leaves the current clock as it is.
            if (s == null)
                return;
            // The late flag is cleared on join, so lateness is judged afresh against the copied
            // deadline.
            _deadline = s.Deadline;
            _late = false;
            _secs = s.Secs;
            _enough = s.Enough;
        }

        // True once the deadline is well past: at least 15 seconds, or half the budget.
        internal static bool PastRescue()
        {
            // The enough callback ends the grace period at once.
            if (Enough())
                return true;
            // A default or unlimited deadline never counts as passed.
            if (_deadline == default(DateTime) || _deadline == DateTime.MaxValue)
                return false;
            // The grace period after the deadline is max(15, half the budget). A 60 s budget gives
            // 30 s past the deadline, and a 10 s budget gives 15 s.
            return DateTime.UtcNow > _deadline.AddSeconds(Math.Max(15, 0.5 * _secs));
        }

        internal static void End()
        {
            // The late flag and _secs are left alone, so WasLate can still be read after End.
            _deadline = DateTime.MaxValue;
            _enough = null;
            _abortWhen = null;
        }

        internal static bool AbortNow()
        {
            // The predicate is read once into a local, so the one that is null-checked is the one
            // invoked.
            Func<bool> abort = _abortWhen;
            return abort != null && abort();
        }

        // Runs a step that may be cut short; false when it was not run or ran out of time.
        internal static bool Within(Action step, Func<bool> stop = null)
        {
            // By default a step may run until the grace period after the deadline, as judged by
            // PastRescue.
            if (stop == null)
                stop = PastRescue;
            // Stop is checked once up front: when it already holds, the step never runs and false
            // is returned.
            if (stop())
                return false;
            // The outer predicate is saved and put back in finally, so in nested calls AbortNow
            // always consults the innermost stop.
            Func<bool> outer = _abortWhen;
            _abortWhen = stop;
            try
            {
                step();
                return true;
            }
            catch (OutOfTime)
            {
                // Only OutOfTime becomes false here; any other exception from the step passes on
                // to the caller, with the outer predicate still restored.
                return false;
            }
            finally
            {
                _abortWhen = outer;
            }
        }

        internal static bool WasLate()
        {
            return _late;
        }

        internal static bool Late()
        {
            // Enough marks the run late at once, even when no deadline is set.
            if (Enough())
            {
                _late = true;
                return true;
            }
            if (_deadline == default(DateTime) || _deadline == DateTime.MaxValue)
                return false;
            // Unlike PastRescue there is no grace period: the run is late as soon as the deadline
            // passes, and the flag stays set until Begin or Join.
            if (DateTime.UtcNow > _deadline)
                _late = true;
            return _late;
        }

        internal static List<TidyTag> Out(Ctx c, List<TTag> tags, TidyLimits lim)
        {
            // The limits come from the context. UnderShortest starts at infinity so Math.Min can
            // lower it, and it is reset to 0 at the end when no tag was under.
            lim.From = c.LFrom;
            lim.To = c.Cap;
            lim.LandTo = c.LandMax;
            lim.UnderShortest = double.PositiveInfinity;
            double rTol = RTol(c);
            double lTol = LTol(c);

            // The last tag of each id wins; their order is kept.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var unique = new List<TTag>();
            // The list is walked backwards so the last tag per id is seen first. For ids A1,B,A2
            // this collects A2,B, and the reverse at the next step gives B,A2.
            for (int i = tags.Count - 1; i >= 0; i--)
            {
                if (seen.Add(tags[i].Id))
                    unique.Add(tags[i]);
            }
            unique.Reverse();
            tags = unique;

            // Bubbles are built parallel to the de-duplicated tags, so bubs[j] belongs to tags[j].
            List<Bub> bubs = tags.ConvertAll(t => BubAt(c, t.X, t.Y, t.Id));
            var result = new List<TidyTag>();
            for (int j = 0; j < tags.Count; j++)
            {
                TTag tag = tags[j];
                Bub bub = bubs[j];
                bool overTag = false;
                // The tag is over a tag when its bubble overlaps any other tag bubble by more than
                // 1e-9. This compares every pair, so the cost grows with the square of the tag
                // count.
                for (int v = 0; v < tags.Count && !overTag; v++)
                {
                    if (v != j && G.GapBub(bub, bubs[v]) < -1e-9)
                        overTag = true;
                }
                double x0, y0, x1, y1;
                bub.Box(out x0, out y0, out x1, out y1);
                // Nearby bubbles whose Owner starts with "x#" also count as lying over a tag.
                foreach (Bub x in NearB(c, x0, y0, x1, y1))
                {
                    if (x.Owner != null && x.Owner.StartsWith("x#", StringComparison.Ordinal) && G.GapBub(bub, x) < -1e-9)
                    {
                        overTag = true;
                        break;
                    }
                }
                // No room is either flagged on the tag or noted in its How text.
                bool noRoom = tag.NoRoom || (tag.How ?? "").IndexOf("nothing clear", StringComparison.Ordinal) >= 0;
                bool touches = overTag || TouchesAnotherTag(c, tags, bubs, j);
                // Y is shifted by c.Dy. Land falls back to the length of the first leader segment
                // when it is not positive, which needs at least two leader points.
                var u = new TidyTag
                {
                    Id = tag.Id,
                    Code = tag.Code,
                    Qty = tag.Qty,
                    X = tag.X,
                    Y = tag.Y + c.Dy,
                    Leader = tag.Leader,
                    Bend = tag.Bend,
                    Anchor = new Pt(tag.Anchor.X, tag.Anchor.Y),
                    AnchorId = tag.Anchor.Id,
                    AnchorR = tag.Anchor.R,
                    Side = tag.Side,
                    Land = tag.Land > 0 ? tag.Land : G.Dist(tag.Leader[0], tag.Leader[1]),
                    How = tag.How,
                    Clear = !touches,
                    Forced = tag.Forced,
                    Gathered = tag.Gathered,
                    Packed = tag.Packed,
                    Hole = tag.Hole,
                    NoRoom = noRoom,
                    ToGetOut = tag.Cross,
                    Kind = tag.Target.Kind == "area" ? TidyKind.Area
                         : tag.Target.Kind == "group" ? TidyKind.Group
                         : TidyKind.Plant,
                    Target = tag.Target.Src ?? Synth(tag.Target)
                };
                // Kept tags are built but then skipped: they are neither judged nor added to the
                // result.
                if (tag.Kept)
                    continue;
                double reach;
                bool under, past, landPast;
                // Judge gives the reach and three flags. Past takes precedence over under, while
                // landPast is counted independently of both.
                TidyEngine.Judge(StubOf(tag), u.Land, IsStacked(tag), lim.From, lim.To, lim.LandTo,
                                 rTol, lTol, out reach, out under, out past, out landPast);
                u.Reach = reach;
                if (past)
                {
                    u.Past = true;
                    lim.Past++;
                    lim.PastLongest = Math.Max(lim.PastLongest, reach);
                }
                else if (under)
                {
                    u.Under = true;
                    lim.Under++;
                    lim.UnderShortest = Math.Min(lim.UnderShortest, reach);
                }
                if (landPast)
                {
                    u.LandingPast = true;
                    lim.LandPast++;
                    lim.LandLongest = Math.Max(lim.LandLongest, u.Land);
                }
                result.Add(u);
            }
            if (double.IsInfinity(lim.UnderShortest))
                lim.UnderShortest = 0;
            return result;
        }

        internal static double Graze(Ctx c)
        {
            // Without options or a positive GrazeMm (NaN included), the threshold is −1e-9, so
            // only a real overlap counts. Otherwise GrazeMm scaled by c.K lets near misses count
            // too.
            if (c.O == null || !(c.O.GrazeMm > 0))
                return -1e-9;
            return c.O.GrazeMm * c.K;
        }

        private static bool TouchesAnotherTag(Ctx c, List<TTag> tags, List<Bub> bubs, int i)
        {
            bool touches = TouchesAnotherTag(c, tags, bubs, i, false);
            // With ScoreCheck set, the test is run again against every tag, and the call throws if
            // the result from near tags alone differs.
            if (ScoreCheck && touches != TouchesAnotherTag(c, tags, bubs, i, true))
                throw new InvalidOperationException("touching judged from the near tags differs at " + tags[i].Id);
            return touches;
        }

        private static bool TouchesAnotherTag(Ctx c, List<TTag> tags, List<Bub> bubs, int i, bool every)
        {
            TTag tag = tags[i];
            List<Pt> leader = tag.Leader;
            Bub bub = bubs[i];
            // A tag without a leader is never judged as touching, not even by its bubble against
            // other leaders.
            if (leader == null)
                return false;
            // RedNear limits the candidates. When every is set, or RedNear yields null, all
            // indices are tried.
            IEnumerable<int> near = every ? null : RedNear(c, tags, bubs, i);
            foreach (int q in near ?? AllOf(tags.Count))
            {
                if (q == i)
                    continue;
                List<Pt> other = tags[q].Leader;
                Bub otherBub = bubs[q];
                for (int s = 0; s + 1 < leader.Count; s++)
                {
                    // This leader is tested against the other tag's bubble, then the two leaders
                    // are tested together, then the other leader against this bubble. The first
                    // hit ends the search.
                    if (G.GapSeg(otherBub, leader[s], leader[s + 1]) < Graze(c))
                        return true;
                }
                if (TagLeadersMeet(c, tag, tags[q]))
                    return true;
                if (other != null)
                {
                    for (int s = 0; s + 1 < other.Count; s++)
                    {
                        if (G.GapSeg(bub, other[s], other[s + 1]) < Graze(c))
                            return true;
                    }
                }
            }

            // The combined box of the leader and the bubble drives the spatial queries that
            // follow.
            double x0 = double.MaxValue, y0 = double.MaxValue;
            double x1 = double.MinValue, y1 = double.MinValue;
            foreach (Pt p in leader)
            {
                x0 = Math.Min(x0, p.X);
                y0 = Math.Min(y0, p.Y);
                x1 = Math.Max(x1, p.X);
                y1 = Math.Max(y1, p.Y);
            }
            double bx0, by0, bx1, by1;
            bub.Box(out bx0, out by0, out bx1, out by1);
            x0 = Math.Min(x0, bx0);
            y0 = Math.Min(y0, by0);
            x1 = Math.Max(x1, bx1);
            y1 = Math.Max(y1, by1);

            // Only bubbles owned by "x#" entries are tested against this leader.
            foreach (Bub z in NearB(c, x0, y0, x1, y1))
            {
                if (z.Owner == null || !z.Owner.StartsWith("x#", StringComparison.Ordinal))
                    continue;
                for (int s = 0; s + 1 < leader.Count; s++)
                {
                    if (G.GapSeg(z, leader[s], leader[s + 1]) < Graze(c))
                        return true;
                }
            }
            // Segments are searched in a box padded by twice c.Ch plus LineEps, so segments just
            // outside the box are still found.
            double pad = 2 * c.Ch + LineEps(c);
            foreach (Seg seg in NearS(c, x0 - pad, y0 - pad, x1 + pad, y1 + pad))
            {
                if (seg.Owner == null || !seg.Owner.StartsWith("x#", StringComparison.Ordinal))
                    continue;
                if (G.GapSeg(bub, seg.A, seg.B) < Graze(c))
                    return true;
                for (int s = 0; s + 1 < leader.Count; s++)
                {
                    // The final argument marks the last leader segment, which SegMeets receives as
                    // s+2 == leader.Count.
                    if (SegMeets(c, leader[s], leader[s + 1], s + 2 == leader.Count, seg, false))
                        return true;
                }
            }
            return false;
        }

        private static TidyTarget Synth(Tgt t)
        {
            // Kind maps "area" and "group" by exact string, and any other kind becomes Plant.
            var target = new TidyTarget
            {
                Id = t.Id,
                Code = t.Code,
                X = t.X,
                Y = t.Y,
                R = t.R,
                Wire = t.Wire,
                Rings = t.Poly,
                Kind = t.Kind == "area" ? TidyKind.Area
                     : t.Kind == "group" ? TidyKind.Group
                     : TidyKind.Plant
            };
            if (t.Members != null)
                target.Members = t.Members.ConvertAll(m => new TidyMember { Id = m.Id, X = m.X, Y = m.Y, R = m.R });
            if (t.Src != null)
                target.Edge = t.Src.Edge;
            return target;
        }

        internal static double ScoreLayout(TidyInput input, string layoutId, bool steadiness, out RunRes run)
        {
            // Begin(0) runs without a deadline, and End in finally clears the clock even if
            // scoring throws.
            Begin(0);
            try
            {
                TidyOptions o = input.O ?? new TidyOptions();
                run = RunLayout(layoutId, input, o, null);
                // Stability is skipped for plans with more than BigPlan targets or when steadiness
                // is off; otherwise it is computed with 3 passed as its count.
                bool skipStability = input.Targets.Count > BigPlan || !steadiness;
                return ScoreOf(run.C, run.Tags, skipStability ? null : Stability(layoutId, input, o, 3, run)).Total;
            }
            finally
            {
                End();
            }
        }

        internal static List<TTag> GatherGated(TidyInput input, TidyOptions o, RunRes r,
                                               out bool kept, out int ns, out int nc, out int nl)
        {
            kept = false;
            ns = nc = nl = 0;
            // With gathering off, the original tags are returned, kept stays false and all counts
            // stay zero.
            if (!o.Gather)
                return r.Tags;
            List<TTag> gathered = Gather(r.C, r.Tags, o.OffPlants, out ns, out nc, out nl, true);
            // For plans of at most BigPlan targets that contain an area target, and only while not
            // late, the other Gather mode is tried. The result with fewer unclear tags wins, and
            // on a tie the higher score wins.
            if (input.Targets.Count <= BigPlan
                && r.Tags.Exists(t => t.Target != null && t.Target.Kind == "area")
                && !Late())
            {
                int s2, c2, l2;
                List<TTag> alt = Gather(r.C, r.Tags, o.OffPlants, out s2, out c2, out l2, false);
                int was = Unclear(r.C, gathered);
                int now = Unclear(r.C, alt);
                if (now < was || now == was && ScoreOf(r.C, alt, null).Total > ScoreOf(r.C, gathered, null).Total)
                {
                    gathered = alt;
                    ns = s2;
                    nc = c2;
                    nl = l2;
                }
            }
            // When Gather reports zero for nc, the original tags are returned and kept stays
            // false.
            if (nc == 0)
                return r.Tags;

            // Fewer unclear tags keeps the gathering and more drops it. On a tie it is kept
            // outright when there is no floor, and otherwise it must score at least the floor.
            int before = Unclear(r.C, r.Tags);
            int after = Unclear(r.C, gathered);
            if (after < before)
            {
                kept = true;
                return gathered;
            }
            if (after > before)
                return r.Tags;
            if (!r.Floor.HasValue)
            {
                kept = true;
                return gathered;
            }

            bool skipStability = input.Targets.Count > BigPlan || !o.Steadiness;
            Memory mem = r.Memory;
            Stab stab = null;
            if (!skipStability && !Late())
            {
                // For stability, the layout is re-run with the same memory and gathered in mode
                // true; this is skipped when late or stability is off.
                stab = StabilityOf(inp =>
                {
                    RunRes again = RunLayout("auto", inp, o, mem);
                    int n, p, q;
                    return Gather(again.C, again.Tags, o.OffPlants, out n, out p, out q, true);
                }, input, 3, gathered);
            }
            // A 1e-9 tolerance keeps a score equal to the floor from failing on rounding.
            if (ScoreOf(r.C, gathered, stab).Total >= r.Floor.Value - 1e-9)
            {
                kept = true;
                return gathered;
            }
            if (before - after >= Math.Max(5, 0.1 * gathered.Count))
            {
                kept = true;
                return gathered;
            }
            return r.Tags;
        }

        // Counts tags that had no room, sit over another tag or a plant, or touch another tag.
        internal static int Unclear(Ctx c, List<TTag> tags)
        {
            List<Bub> bubs = tags.ConvertAll(t => BubAt(c, t.X, t.Y, t.Id));
            int count = 0;
            for (int e = 0; e < tags.Count; e++)
            {
                TTag tag = tags[e];
                Bub bub = bubs[e];
                // A no-room tag counts once and skips the other checks.
                if (tag.NoRoom || (tag.How ?? "").IndexOf("nothing clear", StringComparison.Ordinal) >= 0)
                {
                    count++;
                    continue;
                }
                bool hit = false;
                for (int i = 0; i < tags.Count && !hit; i++)
                {
                    if (i != e && G.GapBub(bub, bubs[i]) < -1e-9)
                        hit = true;
                }
                if (!hit)
                {
                    double x0, y0, x1, y1;
                    bub.Box(out x0, out y0, out x1, out y1);
                    foreach (Crown crown in NearC(c, x0, y0, x1, y1))
                    {
                        // A crown counts only when the bubble sinks into it deeper than 5% of c.D.
                        if (G.GapCircle(bub, crown.X, crown.Y, crown.R) < -0.05 * c.D)
                        {
                            hit = true;
                            break;
                        }
                    }
                    // Coverage must be strictly above 0.15 plus a tiny margin, so exactly 0.15
                    // does not count.
                    if (!hit && MostCovered(c, bub, tag.Id) > 0.150000001)
                        hit = true;
                }
                // The more costly touch test runs only when nothing else has hit.
                if (!hit && TouchesAnotherTag(c, tags, bubs, e))
                    hit = true;
                if (hit)
                    count++;
            }
            return count;
        }

        internal static double ScoreAuto(TidyInput input, bool gather, out AutoRun run)
        {
            Begin(0);
            try
            {
                TidyOptions o = input.O ?? new TidyOptions();
                bool baseKept = false;
                // The first call, with no memory, runs GatherGated and records in baseKept whether
                // gathering won. Later stability re-runs pass first.Memory and gather, in mode
                // true, only if the base run kept it, so the re-runs follow the base choice.
                Func<TidyInput, Memory, AutoRun> go = (inp, mem) =>
                {
                    RunRes res = RunLayout("auto", inp, o, mem);
                    var d = new AutoRun { Pick = res.Pick, Tags = res.Tags, C = res.C, Memory = res.Memory };
                    if (gather)
                    {
                        int ns = 0, nc = 0, nl = 0;
                        if (mem == null)
                        {
                            bool kept;
                            d.Tags = GatherGated(inp, o, res, out kept, out ns, out nc, out nl);
                            baseKept = kept;
                            d.Gathered = kept;
                        }
                        else if (baseKept)
                        {
                            d.Tags = Gather(res.C, res.Tags, o.OffPlants, out ns, out nc, out nl, true);
                        }
                        d.Stacks = ns;
                        d.Crowded = nc;
                        d.NoRoom = nl;
                    }
                    return d;
                };
                AutoRun first = go(input, null);
                run = first;
                // Stability is skipped for big plans or when steadiness is off, and the score then
                // uses no stability term.
                Stab stab = input.Targets.Count > BigPlan || !o.Steadiness
                    ? null
                    : StabilityOf(inp => go(inp, first.Memory).Tags, input, 3, first.Tags);
                return ScoreOf(first.C, first.Tags, stab).Total;
            }
            finally
            {
                End();
            }
        }

        internal static PairCounts PairCountsWhole(Ctx c, List<TTag> tags)
        {
            var counts = new PairCounts();

            // Every leader and every target wire, with whether it is a leader.
            var paths = new List<KeyValuePair<TTag, IList<Pt>>>();
            // isLeader is parallel to paths: true for a tag's leader and false for each wire of
            // its target.
            var isLeader = new List<bool>();
            foreach (TTag t in tags)
            {
                paths.Add(new KeyValuePair<TTag, IList<Pt>>(t, t.Leader));
                isLeader.Add(true);
                if (t.Target.Wire != null)
                {
                    foreach (Pt[] wire in t.Target.Wire)
                    {
                        paths.Add(new KeyValuePair<TTag, IList<Pt>>(t, wire));
                        isLeader.Add(false);
                    }
                }
            }

            // Crossings between paths of different tags.
            int crossings = 0;
            List<BoxD> pathBoxes = paths.ConvertAll(p => G.BBoxOf(p.Value, 0));
            var near = new List<int>();
            // The path boxes are indexed with c.D, so near pairs can be found without testing
            // every pair.
            TidyBoxIndex pathIndex = IndexOfBoxes(pathBoxes, c.D);
            for (int i = 0; i < paths.Count; i++)
            {
                BoxD bi = pathBoxes[i];
                pathIndex.Near(bi.X0, bi.Y0, bi.X1, bi.Y1, near);
                foreach (int j in near)
                {
                    // Each pair is counted once (j > i), and paths of the same tag are never
                    // tested against each other.
                    if (j <= i || ReferenceEquals(paths[i].Key, paths[j].Key))
                        continue;
                    BoxD bj = pathBoxes[j];
                    // A cheap box-overlap rejection comes before the segment-by-segment tests.
                    if (bi.X1 < bj.X0 || bj.X1 < bi.X0 || bi.Y1 < bj.Y0 || bj.Y1 < bi.Y0)
                        continue;
                    IList<Pt> a = paths[i].Value;
                    IList<Pt> b = paths[j].Value;
                    for (int s = 0; s + 1 < a.Count; s++)
                    {
                        for (int q = 0; q + 1 < b.Count; q++)
                        {
                            // Every crossing segment pair adds one, so two paths crossing twice
                            // add two.
                            if (G.SegsCross(a[s], a[s + 1], b[q], b[q + 1]))
                                crossings++;
                        }
                    }
                }
            }

            // Paths over other plants, and leaders over other tags.
            List<Bub> bubs = tags.ConvertAll(t => BubAt(c, t.X, t.Y, t.Id));
            // Bubbles shrunk to 95% of their half-sizes are used when c.Ch is not positive, and
            // the padding is then zero.
            List<Bub> shrunk = bubs.ConvertAll(q => new Bub
            {
                X = q.X, Y = q.Y, HW = q.HW * 0.95, HH = q.HH * 0.95, Round = q.Round, Owner = q.Owner
            });
            int over = 0;
            double pad = c.Ch > 0 ? c.Ch : 0;
            var tagBoxes = new List<BoxD>(tags.Count);
            for (int i = 0; i < tags.Count; i++)
            {
                Bub bub = c.Ch > 0 ? bubs[i] : shrunk[i];
                // The vertical half-extent of the box is HW+HH, matching the bound tested again
                // below.
                tagBoxes.Add(new BoxD(bub.X - bub.HW - pad, bub.Y - bub.HW - bub.HH - pad,
                                      bub.X + bub.HW + pad, bub.Y + bub.HW + bub.HH + pad));
            }
            TidyBoxIndex tagIndex = IndexOfBoxes(tagBoxes, c.D);
            for (int i = 0; i < paths.Count; i++)
            {
                KeyValuePair<TTag, IList<Pt>> path = paths[i];
                HashSet<string> own = path.Key.Target.Own;
                for (int s = 0; s + 1 < path.Value.Count; s++)
                {
                    Pt p0 = path.Value[s];
                    Pt p1 = path.Value[s + 1];
                    double x0 = Math.Min(p0.X, p1.X);
                    double x1 = Math.Max(p0.X, p1.X);
                    double y0 = Math.Min(p0.Y, p1.Y);
                    double y1 = Math.Max(p0.Y, p1.Y);
                    foreach (Crown crown in NearC(c, x0, y0, x1, y1))
                    {
                        // A crown not owned by the path's target counts when a segment passes
                        // within 80% of its radius. Both wires and leaders are counted, once per
                        // segment and crown.
                        if (!own.Contains(crown.Id) && G.SegDist(crown.X, crown.Y, p0, p1) < crown.R * 0.8)
                            over++;
                    }
                    // Only leaders, not wires, are tested against the bubbles of other tags.
                    if (!isLeader[i])
                        continue;
                    tagIndex.Near(x0, y0, x1, y1, near);
                    foreach (int k in near)
                    {
                        Bub bub = c.Ch > 0 ? bubs[k] : shrunk[k];
                        if (bub.X + bub.HW + pad < x0 || bub.X - bub.HW - pad > x1
                            || bub.Y + bub.HW + bub.HH + pad < y0 || bub.Y - bub.HW - bub.HH - pad > y1)
                            continue;
                        // Another tag's bubble within pad of the leader segment adds to over, once
                        // per segment.
                        if (tags[k].Id != path.Key.Id && G.GapSeg(bub, p0, p1) < pad)
                            over++;
                    }
                }
            }

            // Tags too close to each other.
            double bubPad = BubPad(c);
            var bubBoxes = new List<BoxD>(bubs.Count);
            foreach (Bub bub in bubs)
            {
                double x0, y0, x1, y1;
                bub.Box(out x0, out y0, out x1, out y1);
                bubBoxes.Add(new BoxD(x0 - bubPad, y0 - bubPad, x1 + bubPad, y1 + bubPad));
            }
            TidyBoxIndex bubIndex = IndexOfBoxes(bubBoxes, c.D);
            // With a non-finite BGap the index is bypassed and every later pair is tested
            // directly.
            bool everyPair = double.IsNaN(c.BGap) || double.IsInfinity(c.BGap);
            int overlaps = 0;
            var pairHit = new bool[tags.Count];
            for (int i = 0; i < bubs.Count; i++)
            {
                var others = new List<int>();
                if (everyPair)
                {
                    for (int j = i + 1; j < bubs.Count; j++)
                        others.Add(j);
                }
                else
                {
                    bubIndex.Near(bubBoxes[i].X0, bubBoxes[i].Y0, bubBoxes[i].X1, bubBoxes[i].Y1, near);
                    foreach (int j in near)
                    {
                        if (j > i)
                            others.Add(j);
                    }
                }
                foreach (int j in others)
                {
                    int overlap;
                    bool hit;
                    BubPair(c, bubs[i], bubs[j], out overlap, out hit);
                    overlaps += overlap;
                    if (hit)
                    {
                        pairHit[i] = true;
                        pairHit[j] = true;
                    }
                }
            }

            int cover = 0;
            var crownHit = new bool[tags.Count];
            for (int i = 0; i < bubs.Count; i++)
            {
                // Cover counts bubbles sunk more than 5% of c.D into any crown, the same test that
                // Unclear uses.
                if (BubOnCrown(c, bubs[i]))
                {
                    cover++;
                    crownHit[i] = true;
                }
            }
            var plantHit = new bool[tags.Count];
            // The leader-over-plant flags are filled only when PlantsWin holds; otherwise they all
            // stay false.
            if (PlantsWin(c))
            {
                for (int i = 0; i < tags.Count; i++)
                    plantHit[i] = LeaderOverPlant(c, tags[i]);
            }

            counts.Crossings = crossings;
            counts.Over = over;
            counts.Overlaps = overlaps;
            counts.Cover = cover;
            counts.Bubs = bubs;
            counts.PairHit = pairHit;
            counts.CrownHit = crownHit;
            counts.PlantHit = plantHit;
            return counts;
        }

        private static double BubPad(Ctx c)
        {
            // The pad is half of 98% of BGap, with non-positive or NaN gaps treated as 0, plus a
            // tiny margin scaled by D. BGap=10 and D=100 give 4.9 + 0.0001.
            double gap = 0.98 * c.BGap;
            if (!(gap > 0))
                gap = 0;
            return gap / 2 + 1e-6 * Math.Max(1, c.D);
        }

        private static void BubPair(Ctx c, Bub a, Bub b, out int overlap, out bool hit)
        {
            double gap = G.GapBub(a, b);
            // An overlap counts only beyond −1e-6, while a hit is judged against the spacing rule
            // below.
            overlap = gap < -1e-6 ? 1 : 0;
            hit = false;
            // Pairs at least 98% of BGap apart never hit.
            if (gap >= 0.98 * c.BGap - 1e-9)
                return;
            double stackGap = StackShare * c.K;
            // Closer pairs pass as stacked when their gap is at least StackShare·c.K and their X
            // centres differ by less than BendTolDeg·c.HW.
            bool stacked = gap >= stackGap - 1e-9 && Math.Abs(a.X - b.X) < BendTolDeg * c.HW;
            hit = !stacked;
        }

        private static bool BubOnCrown(Ctx c, Bub q)
        {
            double x0, y0, x1, y1;
            q.Box(out x0, out y0, out x1, out y1);
            foreach (Crown crown in NearC(c, x0, y0, x1, y1))
            {
                if (G.GapCircle(q, crown.X, crown.Y, crown.R) < -0.05 * c.D)
                    return true;
            }
            return false;
        }

        private static bool LeaderOverPlant(Ctx c, TTag t)
        {
            // A tag without a leader is never over a plant.
            if (t.Leader == null)
                return false;
            HashSet<string> own = t.Target.Own;
            for (int i = 0; i + 1 < t.Leader.Count; i++)
            {
                Pt p0 = t.Leader[i];
                Pt p1 = t.Leader[i + 1];
                foreach (Crown crown in NearC(c, Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y),
                                              Math.Max(p0.X, p1.X), Math.Max(p0.Y, p1.Y)))
                {
                    if (!own.Contains(crown.Id) && G.SegDist(crown.X, crown.Y, p0, p1) < crown.R * 0.8)
                        return true;
                }
            }
            return false;
        }

        // The same counts as PairCountsWhole, kept up to date per tag between calls.
        internal static PairCounts PairCountsKept(Ctx c, List<TTag> tags)
        {
            // With a non-finite BGap no cached counts are kept and null is returned.
            if (double.IsNaN(c.BGap) || double.IsInfinity(c.BGap))
                return null;
            // The cache lives on the context and is rebuilt whenever Fits rejects it.
            ScoreKeep keep = c.ScoreCache as ScoreKeep;
            if (keep == null || !keep.Fits(c))
            {
                keep = new ScoreKeep(c);
                c.ScoreCache = keep;
            }
            var present = new HashSet<TTag>();
            foreach (TTag t in tags)
            {
                // A null tag, leader or target, or the same tag listed twice, gives null rather
                // than partial counts.
                if (t == null || t.Leader == null || t.Target == null || !present.Add(t))
                    return null;
            }
            var stale = new List<TTag>();
            // Stale records are removed before missing ones are added, so a changed tag leaves the
            // cache and is then re-added from its current state.
            foreach (KeyValuePair<TTag, ScoreKeep.Rec> rec in keep.Recs)
            {
                if (!present.Contains(rec.Key) || !rec.Value.Same(rec.Key))
                    stale.Add(rec.Key);
            }
            foreach (TTag t in stale)
                keep.Remove(c, t);
            foreach (TTag t in tags)
            {
                if (!keep.Recs.ContainsKey(t))
                    keep.Add(c, t);
            }

            // The sums come from the cache, while the per-tag arrays are rebuilt in the order of
            // the given list.
            var counts = new PairCounts
            {
                Crossings = keep.Crossings,
                Over = keep.OverTags,
                Overlaps = keep.Overlaps,
                Bubs = new List<Bub>(tags.Count)
            };
            counts.PairHit = new bool[tags.Count];
            counts.CrownHit = new bool[tags.Count];
            counts.PlantHit = new bool[tags.Count];
            int cover = 0;
            int overCrowns = 0;
            for (int i = 0; i < tags.Count; i++)
            {
                ScoreKeep.Rec rec = keep.Recs[tags[i]];
                counts.Bubs.Add(rec.Bub);
                overCrowns += rec.OverCrowns;
                if (rec.OnCrown)
                {
                    cover++;
                    counts.CrownHit[i] = true;
                }
                counts.PairHit[i] = rec.Clashes > 0;
                counts.PlantHit[i] = rec.OverPlant;
            }
            counts.Cover = cover;
            // Crown crossings are stored per record and added to the tag-over total here, so Over
            // mixes both kinds of count.
            counts.Over += overCrowns;
            return counts;
        }

        private static List<TTag> SortedStably(List<TTag> tags, Func<TTag, double> key)
        {
            int n = tags.Count;
            double[] keys = new double[n];
            int[] order = new int[n];
            for (int i = 0; i < n; i++)
            {
                keys[i] = key(tags[i]);
                order[i] = i;
            }
            // Array.Sort is not stable, so ties are broken by original index; tags with equal keys
            // keep their input order. NaN keys sort first.
            Array.Sort(order, (a, b) =>
            {
                int cmp = keys[a].CompareTo(keys[b]);
                return cmp == 0 ? a.CompareTo(b) : cmp;
            });
            var sorted = new List<TTag>(n);
            for (int i = 0; i < n; i++)
                sorted.Add(tags[order[i]]);
            return sorted;
        }

        internal static TRow RowOf(Ctx c, TTag t)
        {
            if (c.RowMap == null || t == null || t.Target == null)
                return null;
            // The source id is preferred over the target's own id. A missing map, tag, target or
            // id, or an unmapped id, gives null.
            string id = t.Target.Src != null && t.Target.Src.Id != null ? t.Target.Src.Id : t.Target.Id;
            TRow row;
            if (id == null || !c.RowMap.TryGetValue(id, out row))
                return null;
            return row;
        }

        private static string SrcId(TTag t)
        {
            // Same id rule as RowOf, but this assumes t.Target is not null.
            if (t.Target.Src == null || t.Target.Src.Id == null)
                return t.Target.Id;
            return t.Target.Src.Id;
        }

        internal static bool AlongRow(Ctx c, TTag t)
        {
            TRow row = RowOf(c, t);
            return row != null && t.Leader != null && TidyRows.Along(row, SrcId(t), t.Leader);
        }

        internal static bool SlantFar(Ctx c, TTag t)
        {
            if (c.RowMap == null || t.Leader == null || t.Leader.Count < 2)
                return false;
            // RowOf may still give null here, and that null is passed to SlantedFar as is.
            return TidyRows.SlantedFar(RowOf(c, t), t.Leader, PastTo(c, t));
        }

        private static bool Unsquare(Ctx c, TTag t)
        {
            // A leader running along its row, or slanted far, is always unsquare.
            if (AlongRow(c, t) || SlantFar(c, t))
                return true;
            // Otherwise the squareness test applies only with SquareAll set, to unstacked tags
            // with at least two leader points.
            if (c.O == null || !c.O.SquareAll || IsStacked(t) || t.Leader == null || t.Leader.Count < 2)
                return false;
            TRow row = RowOf(c, t);
            // Only the last leader segment is tested against the row, and a tag with no row is
            // never unsquare.
            return row != null && !TidyRows.Square(row, t.Leader[t.Leader.Count - 2], t.Leader[t.Leader.Count - 1]);
        }
    }
}
