/*
 * Moves annotation tags, each a text bubble with a leader to its plant or area, so that a leader
 * that slants too far, runs along its planting row or reaches past the allowed length becomes a
 * short straight stub instead. RoomFirst picks the tags and hands each to RoomForOne, which builds
 * candidate spots through StraightSpots and BuildAt and filters them with Judge, PlantsCrossed,
 * AreasOf and ConflictsOf. A clean spot is committed through ApplyNoWorse; a spot blocked by one
 * or two tags goes to MakeRoomFor, which uses SpotFor to move each blocker, restores everything,
 * then re-applies the whole set as one change. ApplyMoves accepts or rolls back a set of moves by
 * counting warned tags in the area they affect. The static counters _roomFails and _spotFails and
 * the text RoomNote are shared across these methods and reset by RoomFirst; RowsCheck and
 * RowsByGroups test and use the PoolGrid when finding rows.
 */
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    internal static partial class TE
    {
        /// <summary>
        /// Counts, segment by segment, the plants other than the target's own whose centre lies
        /// within 0.8 of their radius of the leader, so a plant near two segments can add more than
        /// once.
        /// </summary>
        private static int PlantsCrossed(Ctx c, List<Pt> pts, Tgt t)
        {
            var bad = 0;
            for (var s = 0; s + 1 < pts.Count; s++)
            {
                double x0, y0, x1, y1;
                // A zero-padded box around the segment, so NearC only has to return plants near
                // this segment.
                SegBox(pts[s], pts[s + 1], 0.0, out x0, out y0, out x1, out y1);
                foreach (var pc in NearC(c, x0, y0, x1, y1))
                    if (!t.Own.Contains(pc.Id) &&
                        G.SegDist(pc.X, pc.Y, pts[s], pts[s + 1]) < pc.R * 0.8) bad++;
            }
            return bad;
        }

        /// <summary>Move tags[i] to ni (and tags[j] to nj, if any), keeping it
        /// only when fewer tags show warnings and none lands on another's
        /// bubble, or, with plateau repair on, as many warnings but fewer
        /// touching pairs.</summary>
        private static bool Apply(Ctx c, List<TTag> tags, int i, TTag ni, int j, TTag nj)
        {
            // A negative j means a single move; with j given, both tags are judged together as one
            // change.
            var moves = new List<KeyValuePair<int, TTag>>();
            moves.Add(new KeyValuePair<int, TTag>(i, ni));
            if (j >= 0) moves.Add(new KeyValuePair<int, TTag>(j, nj));
            return ApplyMoves(c, tags, moves);
        }

        private static bool ApplyMoves(Ctx c, List<TTag> tags,
            IList<KeyValuePair<int, TTag>> moves)
        {
            // Checked before anything is written, so a bent candidate is refused with tags
            // unchanged.
            foreach (var m in moves)
                if (Bent(c, m.Value))
                    return false;
            // The old tags, in move order, used for the box below and for the rollback at the end.
            var olds = new List<TTag>();
            foreach (var m in moves)
                olds.Add(tags[m.Key]);
            // The union box of every moved tag's leader, before and after the move; moves must
            // hold at least one entry.
            var span = G.BBoxOf(olds[0].Leader, 0);
            Action<IList<Pt>> span2 = l =>
            {
                var s = G.BBoxOf(l, 0);
                span.X0 = Math.Min(span.X0, s.X0); span.Y0 = Math.Min(span.Y0, s.Y0);
                span.X1 = Math.Max(span.X1, s.X1); span.Y1 = Math.Max(span.Y1, s.Y1);
            };
            for (var n = 0; n < moves.Count; n++)
            {
                span2(olds[n].Leader);
                span2(moves[n].Value.Leader);
            }
            // The clearance around the union box: a tag whose text or leader
            // reaches into it is counted, one nowhere near is left out.
            var rng = 2.0 * (c.HW + c.HH) + Math.Abs(c.Dy);
            // For example HW 10, HH 4 and Dy -6 give a margin of 2·14+6 = 34 on each side.
            span.X0 -= rng; span.Y0 -= rng; span.X1 += rng; span.Y1 += rng;
            var moved = new HashSet<int>();
            foreach (var m in moves) moved.Add(m.Key);
            // Moved tags are always judged; others only when the box of their leader and text
            // meets the widened span, and a tag with no leader is never judged.
            var ids = new List<int>();
            for (var X = 0; X < tags.Count; X++)
            {
                if (moved.Contains(X)) { ids.Add(X); continue; }
                var t = tags[X];
                if (t.Leader == null) continue;
                var r = G.BBoxOf(t.Leader, 0);
                // The text box sits HW either side of X and HH either side of Y shifted by Dy.
                var ox0 = Math.Min(r.X0, t.X - c.HW);
                var ox1 = Math.Max(r.X1, t.X + c.HW);
                var oy0 = Math.Min(r.Y0, t.Y + c.Dy - c.HH);
                var oy1 = Math.Max(r.Y1, t.Y + c.Dy + c.HH);
                if (ox1 < span.X0 || ox0 > span.X1 || oy1 < span.Y0 || oy0 > span.Y1) continue;
                ids.Add(X);
            }
            // Bubbles for every tag, so RedAt and TouchPairs see the whole layout even though only
            // ids are counted.
            var bubs = tags.ConvertAll(t2 => BubAt(c, t2.X, t2.Y, t2.Id));
            var holes = c.O != null && c.O.RepairPlateau;
            var b1 = 0;
            foreach (var X in ids) if (RedAt(c, tags, bubs, X)) b1++;
            // Touching pairs are counted only when plateau repair is on; otherwise b2 stays 0 and
            // is never used.
            var b2 = holes ? TouchPairs(c, tags, bubs, ids) : 0;
            // Moves are written into tags and their bubbles are rebuilt, so the second count sees
            // the new layout.
            foreach (var m in moves)
            {
                tags[m.Key] = m.Value;
                bubs[m.Key] = BubAt(c, m.Value.X, m.Value.Y, m.Value.Id);
            }
            var a1 = 0;
            foreach (var X in ids) if (RedAt(c, tags, bubs, X)) a1++;
            // Landing on another bubble blocks both ways of accepting.
            var arrive3 = MovedOntoBubble(c, tags, bubs, moves);
            // With b1 3 and a1 2 the move stands; with a1 3, plateau repair on, and touching pairs
            // falling from 2 to 1, the next test keeps it instead.
            if (a1 < b1 && !arrive3) return true;
            if (holes && !arrive3 && a1 == b1 && TouchPairs(c, tags, bubs, ids) < b2)
                return true;
            // Rollback restores only tags; bubs is local and simply dropped.
            for (var n = 0; n < moves.Count; n++) tags[moves[n].Key] = olds[n];
            return false;
        }

        /// <summary>
        /// Counts each unordered pair among ids once (q starts after p), so the work grows with the
        /// square of ids.
        /// </summary>
        private static int TouchPairs(Ctx c, List<TTag> tags, List<Bub> bubs, List<int> ids)
        {
            var n = 0;
            for (var p = 0; p < ids.Count; p++)
                for (var q = p + 1; q < ids.Count; q++)
                {
                    int a = ids[p], b = ids[q];
                    if (TouchPair(c, tags[a], bubs[a], tags[b], bubs[b], Graze(c))) n++;
                }
            return n;
        }

        private static bool TouchPair(Ctx c, TTag a, Bub ba, TTag b, Bub bb,
            double graze)
        {
            // Overlap must exceed a tiny tolerance, so bubbles that only meet within rounding do
            // not count.
            if (G.GapBub(ba, bb) < -1e-09) return true;
            var la = a.Leader;
            var lb = b.Leader;
            // Either leader passing within graze of the other tag's bubble counts as touching; a
            // null leader is skipped.
            if (la != null)
                for (var i = 0; i + 1 < la.Count; i++)
                    if (G.GapSeg(bb, la[i], la[i + 1]) < graze) return true;
            if (lb != null)
                for (var i = 0; i + 1 < lb.Count; i++)
                    if (G.GapSeg(ba, lb[i], lb[i + 1]) < graze) return true;
            // Without bubble contact, the leaders themselves meeting still counts.
            return TagLeadersMeet(c, a, b);
        }

        /// <summary>
        /// Returns a copy of me placed by a fixed bend at (kx, ky) on side s with landing ld, or
        /// null when Assemble yields no usable leader.
        /// </summary>
        private static TTag BuildAt(Ctx c, TTag me, Anc an, double kx, double ky,
            int s, double ld, string how)
        {
            // A bend the text cannot start from (a folded leader, or one that
            // runs back over itself) is no answer at all.
            var sp = Assemble(c, kx, ky, an, new Head { Mode = "bend", Fixed = true, Side = s, Land = ld });
            if (sp.Fold || sp.Self) return null;
            // A clone, so me stays unchanged until a caller commits the result.
            var n = me.Clone();
            n.X = sp.B.X; n.Y = sp.B.Y; n.Side = sp.S; n.Land = sp.Land; n.Bend = sp.K;
            n.Anchor = an;
            // Three points with the bend second to last; MirrorOf and RoomFirst read
            // Leader[Count-2] and Leader[Count-1] on this layout.
            n.Leader = new List<Pt> { sp.E, sp.K, sp.A };
            // Grouping and failure flags are cleared so the new spot is judged on its own.
            n.Stack = null; n.Gathered = false; n.Packed = false; n.Hole = false;
            n.NoRoom = false; n.How = how;
            return n;
        }

        /// <summary>
        /// Rebuilds u at the same bend point on the opposite side; null when it has no anchor or
        /// fewer than two leader points.
        /// </summary>
        private static TTag MirrorOf(Ctx c, TTag u)
        {
            if (u.Leader == null || u.Leader.Count < 2 || u.Anchor == null) return null;
            // In leaders built by BuildAt this second-to-last point is the bend.
            var last = u.Leader[u.Leader.Count - 2];
            // A known side is flipped; with side 0 it is inferred, e.g. first point X 12 against
            // bend X 10 gives side -1.
            var s = u.Side != 0 ? -u.Side : (u.Leader[0].X > last.X ? -1 : 1);
            // A positive landing is kept, otherwise the context default is used.
            return BuildAt(c, u, u.Anchor, last.X, last.Y, s,
                u.Land > 0 ? u.Land : c.Landing,
                u.How + "; mirrored to make room");
        }

        /// <summary>The direction snapped to level or square when it lies
        /// close to an axis: the trend fit drifts off an exact axis.</summary>
        private static double[] SnapAxis(double x, double y)
        {
            // The x test runs first: (0.2, -0.98) becomes (0, -1) and y 0 gives +1; an unsnapped
            // vector is returned as given, not renormalised.
            if (Math.Abs(x) <= 0.242) return new[] { 0.0, y < 0 ? -1.0 : 1.0 };
            if (Math.Abs(y) <= 0.242) return new[] { x < 0 ? -1.0 : 1.0, 0.0 };
            return new[] { x, y };
        }

        /// <summary>Tags that fit on one straight out: each candidate anchor,
        /// each direction and reach in turn, with every allowed landing
        /// length.</summary>
        private static List<TTag> StraightSpots(Ctx c, TTag me,
            List<double[]> dirs, IList<double> reaches, int maxAnc, string how)
        {
            var o = new List<TTag>();
            // The tag's own anchor always comes first; others are added only when the target has
            // some and maxAnc exceeds 1.
            var ancs = new List<Anc> { me.Anchor };
            if (me.Target.Anchors != null && me.Target.Anchors.Count > 0 && maxAnc > 1)
            {
                var near = new List<Anc>(me.Target.Anchors);
                G.StableSort(near, (p, q) => G.Dist(p.X, p.Y, me.Anchor.X, me.Anchor.Y)
                    .CompareTo(G.Dist(q.X, q.Y, me.Anchor.X, me.Anchor.Y)));
                // Other anchors are taken nearest first at an even stride: 12 anchors with maxAnc
                // 7 give step 2, so indexes 0, 2, 4… until seven are held.
                var step = Math.Max(1, near.Count / (maxAnc - 1));
                for (var i = 0; i < near.Count && ancs.Count < maxAnc; i += step)
                    if (!ReferenceEquals(near[i], me.Anchor)) ancs.Add(near[i]);
            }
            // The default landing, plus a shorter minimum and a longer maximum only when they
            // really differ from it.
            var headings = new List<double> { c.Landing };
            if (c.LandMin > 0 && c.LandMin < c.Landing - 1e-09) headings.Add(c.LandMin);
            if (c.LandMax > c.Landing + 1e-09) headings.Add(c.LandMax);
            foreach (var an in ancs)
            {
                // Area targets measure reach from the anchor point itself; others from the
                // anchor's rim radius.
                var rim = me.Target.Kind == "area" ? 0.0 : an.R;
                foreach (var d in dirs)
                    foreach (var reach in reaches)
                    {
                        if (reach <= 0) continue;
                        var kx = an.X + (rim + reach) * d[0];
                        var ky = an.Y + (rim + reach) * d[1];
                        // A direction whose x part is small next to its y part tries both sides;
                        // otherwise the side follows the sign of x, so (1, 0) tries only side 1.
                        var sides = Math.Abs(d[0]) <= 0.08748866352592401 * Math.Abs(d[1]) + 1e-09
                            ? new[] { 1, -1 } : new[] { d[0] > 0 ? 1 : -1 };
                        foreach (var s in sides)
                            foreach (var ld in headings)
                            {
                                // Candidates come out in anchor, direction, reach, side and
                                // landing order, and failed builds are simply dropped.
                                var n = BuildAt(c, me, an, kx, ky, s, ld, how);
                                if (n != null) o.Add(n);
                            }
                    }
            }
            return o;
        }

        /// <summary>
        /// Lists the tags, other than i, that candidate n would crowd: touching, bubbles closer
        /// than BGap, or a leader within SGap+Ch of the other's bubble.
        /// </summary>
        private static List<int> ConflictsOf(Ctx c, List<TTag> tags, List<Bub> bubs,
            int i, TTag n, int max)
        {
            var o = new List<int>();
            var b = BubAt(c, n.X, n.Y, n.Id);
            var d = c.SGap + c.Ch;
            var graze = Graze(c);
            var lg = n.Leader;
            var span = G.BBoxOf(lg, 0);
            // A search margin wide enough to cover any tag whose bubble or leader could come
            // within those clearances.
            var rg = c.BGap + d + 2 * (c.HW + c.HH);
            var xa = Math.Min(b.X - c.HW, span.X0) - rg;
            var xb = Math.Max(b.X + c.HW, span.X1) + rg;
            var ya = Math.Min(b.Y - c.HH, span.Y0) - rg;
            var yb = Math.Max(b.Y + c.HH, span.Y1) + rg;
            for (var X = 0; X < tags.Count; X++)
            {
                if (X == i) continue;
                var a = tags[X];
                var ba = bubs[X];
                // A tag without a leader is never reported.
                if (a.Leader == null) continue;
                var r = G.BBoxOf(a.Leader, 0);
                // the candidate's text and its leader, not merely its bubble,
                // is what has to stay off this one's
                if (Math.Max(r.X1, ba.X + c.HW) < xa || Math.Min(r.X0, ba.X - c.HW) > xb)
                    continue;
                if (Math.Max(r.Y1, ba.Y + c.HH) < ya || Math.Min(r.Y0, ba.Y - c.HH) > yb)
                    continue;
                var hit = TouchPair(c, n, b, a, ba, graze) ||
                    G.GapBub(b, ba) < c.BGap;
                for (var s = 0; s + 1 < lg.Count && !hit; s++)
                    if (G.GapSeg(ba, lg[s], lg[s + 1]) < d) hit = true;
                for (var s = 0; s + 1 < a.Leader.Count && !hit; s++)
                    if (G.GapSeg(b, a.Leader[s], a.Leader[s + 1]) < d) hit = true;
                if (!hit) continue;
                o.Add(X);
                // The scan stops once the list exceeds max, so callers get at most max+1 entries
                // and can tell "more than max" from exact counts.
                if (o.Count > max) break;
            }
            return o;
        }

        /// <summary>
        /// Finds a new spot for blocker j and appends it to moves, committing it into tags; on
        /// false, tags, moved and moves are left as they were on entry.
        /// </summary>
        private static bool SpotFor(Ctx c, List<TTag> tags, int j,
            HashSet<int> moved, List<KeyValuePair<int, TTag>> moves, int depth)
        {
            var me = tags[j];
            // Stacked, fixed or already moved tags are never moved again, which also stops the
            // recursion from cycling.
            if (!Movable(me) || IsStacked(me) || moved.Contains(j)) return false;
            // Bubbles from current tags, which already hold the mover's new spot and earlier
            // blockers' moves.
            var bubs = tags.ConvertAll(x => BubAt(c, x.X, x.Y, x.Id));
            // Baselines: a candidate may not cross more plants, touch more areas, or newly slant
            // when the current leader does not.
            var pc = PlantsCrossed(c, me.Leader, me.Target);
            var wa = AreasOf(c, me);
            var ciB = LeaderHits(c, me.Leader, me.Target).Crowns;
            var slant = SlantFar(c, me) || AlongRow(c, me) || PastTo(c, me);
            var cands = new List<TTag>();
            // The mirror is tried first and, once it passes, gets a 1000 cost bonus, so it wins
            // among clean spots.
            var mm = MirrorOf(c, me);
            if (mm != null) cands.Add(mm);
            var row = RowOf(c, me);
            var dirs = new List<double[]>();
            // With a row, the two directions square to it; without one, the swept angles from
            // SweepDegs.
            if (row != null)
            {
                dirs.Add(SnapAxis(-row.Uy, row.Ux));
                dirs.Add(SnapAxis(row.Uy, -row.Ux));
            }
            else foreach (var deg in SweepDegs(c))
            {
                var rr = deg * Math.PI / 180.0;
                dirs.Add(new[] { Math.Cos(rr), Math.Sin(rr) });
            }
            cands.AddRange(StraightSpots(c, me, dirs, RangeReaches(c), 7,
                me.How + "; stepped aside to make room"));
            Cand bestSpot = null;
            var pending = new List<Cand>();
            foreach (var nn in cands)
            {
                var cd2 = Judge(c, tags, bubs, j, nn, ciB, null);
                // _spotFails slots: 0 judge refused, 1 touches, 2 plants or areas, 3 new slant, 4
                // blocked by a moved tag, 5 anything else.
                if (cd2 == null) { _spotFails[0]++; continue; }
                if (cd2.Touch > 0) { _spotFails[1]++; continue; }
                if (PlantsCrossed(c, nn.Leader, nn.Target) > pc) { _spotFails[2]++; continue; }
                if (AreasOf(c, nn) > wa) { _spotFails[2]++; continue; }
                if (!slant && (SlantFar(c, nn) || AlongRow(c, nn) ||
                    PastTo(c, nn))) { _spotFails[3]++; continue; }
                var conf = ConflictsOf(c, tags, bubs, j, nn, 1);
                if (nn == mm) cd2.Cost -= 1000;
                if (conf.Count == 0)
                {
                    if (bestSpot == null || cd2.Cost < bestSpot.Cost) bestSpot = cd2;
                }
                else if (conf.Count == 1 && depth < 2 && !moved.Contains(conf[0]))
                {
                    cd2.Blocker = conf[0];
                    pending.Add(cd2);
                }
                else if (conf.Count == 1 && moved.Contains(conf[0])) _spotFails[4]++;
                else _spotFails[5]++;
            }
            // The cheapest clean spot wins outright and pending spots are not tried.
            if (bestSpot != null)
            {
                tags[j] = bestSpot.T;
                moved.Add(j);
                moves.Add(new KeyValuePair<int, TTag>(j, bestSpot.T));
                return true;
            }
            // Otherwise at most three pending spots, cheapest first, each tried by moving its own
            // blocker one level deeper.
            G.StableSort(pending, (p, q) => p.Cost.CompareTo(q.Cost));
            var tried = 0;
            foreach (var cd2 in pending)
            {
                if (tried++ >= 3) break;
                tags[j] = cd2.T;
                moved.Add(j);
                moves.Add(new KeyValuePair<int, TTag>(j, cd2.T));
                // On failure the tentative spot for j is undone in reverse order before the next
                // try.
                if (SpotFor(c, tags, cd2.Blocker, moved, moves, depth + 1)) return true;
                moves.RemoveAt(moves.Count - 1);
                moved.Remove(j);
                tags[j] = me;
            }
            return false;
        }

        /// <summary>Tuck tags aside so that tags[i] can move to n: each tag it
        /// would cross, kept on one straight when one is free, else moved on to
        /// one. Every tag that has to move gets one; nothing else is touched.</summary>
        private static bool MakeRoomFor(Ctx c, List<TTag> tags, int i, TTag n,
            List<int> blockers)
        {
            // uv keeps each touched tag's value from before this call, so every path can restore
            // the layout.
            var uv = new Dictionary<int, TTag>();
            var moves = new List<KeyValuePair<int, TTag>> { new KeyValuePair<int, TTag>(i, n) };
            var moved = new HashSet<int> { i };
            uv[i] = tags[i];
            foreach (var x in blockers) uv[x] = tags[x];
            var ok = true;
            // The mover is placed first so SpotFor judges blockers against its new spot.
            tags[i] = n;
            foreach (var k in blockers)
            {
                if (moved.Contains(k)) continue;
                var mark = moves.Count;
                // Snapshot used to record the pre-move value of any tag SpotFor moves during this
                // blocker.
                var before = new List<TTag>(tags);
                if (!SpotFor(c, tags, k, moved, moves, 1))
                {
                    ok = false;
                    // _roomFails slots: 0 stacked blocker, 1 fixed blocker, 2 no spot; slots 3 to
                    // 5 are set below.
                    _roomFails[IsStacked(tags[k]) ? 0 : !Movable(tags[k]) ? 1 : 2]++;
                    break;
                }
                // Only the first value seen for a key is stored, so a tag moved twice still
                // restores to its original.
                for (var q = mark; q < moves.Count; q++)
                    if (!uv.ContainsKey(moves[q].Key))
                        uv[moves[q].Key] = before[moves[q].Key];
            }
            if (ok)
            {
                // The whole corridor, judged afterwards too: an earlier stage's
                // opinion is no license for this one.
                var cbubs0 = tags.ConvertAll(t => BubAt(c, t.X, t.Y, t.Id));
                // With max 0 the scan stops at the first remaining conflict.
                if (ConflictsOf(c, tags, cbubs0, i, n, 0).Count > 0)
                {
                    ok = false;
                    _roomFails[3]++;
                }
            }
            // Tags are restored whether or not the plan holds, so ApplyNoWorse judges the full
            // move set against the original layout.
            foreach (var kv in uv) tags[kv.Key] = kv.Value;
            if (!ok) return false;
            var before2 = new List<TTag>(tags);
            if (!ApplyNoWorse(c, tags, moves)) { _roomFails[4]++; return false; }
            // A move that ApplyNoWorse accepted is still undone when LanesKept rejects the new
            // layout against before2.
            if (!LanesKept(c, before2, tags))
            {
                foreach (var kv in uv) tags[kv.Key] = kv.Value;
                _roomFails[5]++;
                return false;
            }
            return true;
        }

        /// <summary>Give every movable tag whose leader slants too far or runs
        /// along its row (and, as the options say, one past Leader Length or
        /// not square) a stub across its row instead, combing around other
        /// tags when nothing else works; why each moved or stayed goes to
        /// RoomNote.</summary>
        internal static int RoomFirst(Ctx c, List<TTag> tags)
        {
            RoomNote = "";
            // Counters and the note are reset on every call, so they describe this pass only.
            _roomFails = new int[6];
            _spotFails = new int[6];
            // Without a row map nothing is moved and the note stays empty.
            if (c.RowMap == null) return 0;
            var rm = 0;
            for (var X = 0; X < tags.Count; X++)
            {
                var t = tags[X];
                if (!Movable(t) || IsStacked(t)) continue;
                var slant = SlantFar(c, t) || AlongRow(c, t);
                // "closer" tags are those that do not slant but are fixed only on option: past the
                // leader length, or not square to their row.
                var closer = !slant && c.O != null && c.O.RoomCloser && PastTo(c, t);
                if (!slant && !closer && c.O != null && c.O.RoomSquareAll)
                {
                    var rw = RowOf(c, t);
                    // Squareness is read from the last two leader points, which are the bend and
                    // the anchor end in leaders built here.
                    closer = rw != null && !TidyRows.Square(rw, t.Leader[t.Leader.Count - 2],
                        t.Leader[t.Leader.Count - 1]);
                }
                if (!slant && !closer) continue;
                c.Check();
                string how;
                var did = RoomForOne(c, tags, X, out how, closer);
                // Combing is tried only for slanting tags, never for those moved merely to bring
                // closer or square.
                if (!did && slant && c.O != null && c.O.RoomComb && MayMoveOthers(c))
                {
                    string how2;
                    if (CombAround(c, tags, X, out how2))
                    {
                        did = true;
                        how = how2;
                    }
                    else
                        how += " · " + how2;
                }
                // Each tag adds "Id how" or "Id stays (reason)", followed by the failure counters
                // of the whole pass.
                RoomNote = RoomNote + t.Id + (did ? " " + how : " stays (" + how + ")") + "; ";
                if (did) rm++;
            }
            RoomNote = RoomNote + "| room failed: blocker stacked " + _roomFails[0] + ", kept " +
                _roomFails[1] + ", no spot " + _roomFails[2] + ", still blocked " + _roomFails[3] +
                ", worse " + _roomFails[4] + ", corridor " + _roomFails[5] +
                " | blocker spots: judge " + _spotFails[0] + " touch " + _spotFails[1] +
                " plants/areas " + _spotFails[2] + " bad " + _spotFails[3] +
                " blocked by the mover " + _spotFails[4] + " crowded " + _spotFails[5];
            return rm;
        }

        /// <summary>
        /// Tries to give tag i a straight stub, first clean spots and then spots that need other
        /// tags moved; how carries the chosen wording or, on false, counts of why each candidate
        /// failed.
        /// </summary>
        private static bool RoomForOne(Ctx c, List<TTag> tags, int i, out string how,
            bool closer = false)
        {
            var t = tags[i];
            var rw = RowOf(c, t);
            // The wording for closer moves depends on whether the tag is currently past the leader
            // length.
            var reason = PastTo(c, t) ? "brought inside Leader Length, square" :
                "squared near its plant";
            // Baselines the candidates must not exceed.
            var cpc = PlantsCrossed(c, t.Leader, t.Target);
            var cwa = AreasOf(c, t);
            var ciB = LeaderHits(c, t.Leader, t.Target).Crowns;
            // First a straight across the tag's own row, either heading, or
            // along it; then farther out across the row. Clean spots are tried
            // cheapest first, then those that need one or two other tags moved
            // out of the way, fewest first.
            var dirs = new List<double[]>();
            var dirsFar = new List<double[]>();
            if (rw != null)
            {
                dirs.Add(SnapAxis(-rw.Uy, rw.Ux));
                dirs.Add(SnapAxis(rw.Uy, -rw.Ux));
                // along the row itself
                dirsFar.Add(SnapAxis(rw.Ux, rw.Uy));
                dirsFar.Add(SnapAxis(-rw.Ux, -rw.Uy));
            }
            else
            {
                // Without a row, the four axes are tried and there are no along-row directions.
                dirs.Add(new[] { 0.0, 1.0 });
                dirs.Add(new[] { 0.0, -1.0 });
                dirs.Add(new[] { 1.0, 0.0 });
                dirs.Add(new[] { -1.0, 0.0 });
            }
            var reaches = RangeReaches(c);
            // the farther stops, a quarter of the cap apart
            var farReaches = new[] { 1.25 * c.Cap, 1.5 * c.Cap, 1.75 * c.Cap, 2.0 * c.Cap };
            // Round 0 uses near reaches in all directions; round 1, skipped for closer moves, uses
            // the far stops across the row only.
            var senselessLd = new List<double[]>(dirs);
            senselessLd.AddRange(dirsFar);
            var clean = 0;
            var tried = 0;
            var refuse = 0;
            var judged = 0;
            var plantR = 0;
            var areaR = 0;
            var slantR = 0;
            var crowdR = 0;
            for (var round = 0; round < (closer ? 1 : 2); round++)
            {
                var cands = round == 0 ? StraightSpots(c, t, senselessLd,
                    reaches, 31, closer ? reason : "squared near its plant") :
                    StraightSpots(c, t, dirs, farReaches, 31, "on straight out of its row");
                var bubs = tags.ConvertAll(x => BubAt(c, x.X, x.Y, x.Id));
                var cand = new List<Cand>();
                var wants = new List<KeyValuePair<Cand, List<int>>>();
                // The flags hold only while candidates are judged; finally resets them even if
                // Judge throws.
                _inSquare = true;
                _stackCross = 1;
                try
                {
                foreach (var n in cands)
                {
                    Cand cd;
                    cd = Judge(c, tags, bubs, i, n, ciB, t.Leader);
                    if (cd == null) { refuse++; judged++; continue; }
                    // a truer stub that now crosses more plants, or clips another
                    // area, is no improvement: stay with what is clean
                    var npc = PlantsCrossed(c, n.Leader, n.Target);
                    if (npc > cpc) { refuse++; plantR++; continue; }
                    // Slanting tags may gain one extra area; closer moves may gain none.
                    if (AreasOf(c, n) > cwa + (closer ? 0 : 1))
                    { refuse++; areaR++; continue; }
                    if (SlantFar(c, n) || AlongRow(c, n)) { refuse++; slantR++; continue; }
                    // At most three come back, so a count above two marks the spot as crowded.
                    var conf = ConflictsOf(c, tags, bubs, i, n, 2);
                    if (conf.Count == 0) cand.Add(cd);
                    else if (conf.Count <= 2) wants.Add(new KeyValuePair<Cand, List<int>>(cd, conf));
                    else crowdR++;
                }
                }
                finally
                {
                    _inSquare = false;
                    _stackCross = 0;
                }
                // Up to four clean spots, cheapest first; clean counts those ApplyNoWorse refused.
                G.StableSort(cand, (p, q) => p.Cost.CompareTo(q.Cost));
                var l = 0;
                while (l < cand.Count && l < 4)
                {
                    if (ApplyNoWorse(c, tags, i, cand[l].T))
                    { how = closer ? reason : round == 0 ? "squared near its plant" :
                        "on straight out of its row"; tags[i].How = how + (PastTo(c, tags[i]) ? RangeWords : ""); return true; }
                    l++; clean++;
                }
                // Fewest blockers first, then cost; up to ten are passed to MakeRoomFor while
                // MayMoveOthers allows.
                wants.Sort((p, q) => p.Value.Count != q.Value.Count ?
                    p.Value.Count.CompareTo(q.Value.Count) : p.Key.Cost.CompareTo(q.Key.Cost));
                l = 0;
                while (MayMoveOthers(c) && l < wants.Count && l < 10)
                {
                    if (MakeRoomFor(c, tags, i, wants[l].Key.T, wants[l].Value))
                    {
                        how = (closer ? reason : round == 0 ? "squared near its plant" :
                            "on straight out of its row") +
                            ", " + wants[l].Value.Count + " tag(s) made room";
                        tags[i].How = how + (PastTo(c, tags[i]) ? RangeWords : "");
                        return true;
                    }
                    l++; tried++;
                }
            }
            // Reached after every round fails, and reports tallies summed over both rounds.
            how = "clean tried " + clean + ", room tried " + tried + ", refused " + refuse +
                " [judge " + judged + " plants " + plantR + " areas " + areaR +
                " slant " + slantR + " crowded " + crowdR + "]";
            return false;
        }

        /// <summary>Checks the pool grid against plain scans of every plant:
        /// the nearest distance, the six nearest, and the plants on each line
        /// towards them.</summary>
        private static void RowsCheck(List<Tgt> pool, PoolGrid pg)
        {
            for (var i = 0; i < pool.Count; i++)
            {
                var t = pool[i];
                var nn = double.PositiveInfinity;
                // With a single plant the brute distance stays positive infinity, and the grid
                // must report exactly that.
                foreach (var o in pool) if (!ReferenceEquals(o, t))
                    nn = Math.Min(nn, G.Dist(t.X, t.Y, o.X, o.Y));
                // Exact equality, with no tolerance.
                if (!nn.Equals(pg.NearestDist(i)))
                    throw new InvalidOperationException("FindRows' grid: nearest distance differs at " + t.Id);
                var a = Nearest(pool, i, 6);
                var b = pg.KNearest(i, 6);
                // A null grid answer skips only the neighbour comparison.
                if (b != null && string.Join(",", b) != string.Join(",", a))
                    throw new InvalidOperationException("FindRows' grid: the six nearest differ at " + t.Id);
                foreach (var j in a)
                {
                    var d = pool[j];
                    var dist = G.Dist(t.X, t.Y, d.X, d.Y);
                    if (dist < 1e-6) continue;
                    var U = new Pt((d.X - t.X) / dist, (d.Y - t.Y) / dist);
                    foreach (var tol in new[] { 0.3, 1.0, 5.0 })
                    {
                        // A plant is on the line when its cross product with U is within tol: from
                        // (0,0) along (1,0), (3, 0.2) gives 0.2, on at 0.3 but not beyond; t
                        // itself is always on.
                        var truth = pool.FindAll(u =>
                            Math.Abs((u.X - t.X) * U.Y - (u.Y - t.Y) * U.X) <= tol);
                        var line = pg.OnLine(t, U, tol);
                        // FindAll keeps pool order, so the grid must list the same plants in the
                        // same order by reference.
                        if (line == null || line.Count != truth.Count)
                            throw new InvalidOperationException("FindRows' grid: the plants on a line differ at " + t.Id);
                        for (var x = 0; x < line.Count; x++)
                            if (!ReferenceEquals(line[x], truth[x]))
                                throw new InvalidOperationException("FindRows' grid: the line's order differs at " + t.Id);
                    }
                }
            }
        }

        /// <summary>The collinear run through plant i best supported in pool:
        /// every plant on the line from i towards each of its nearest, group
        /// by group, against the run already chosen. Turns out false when the
        /// walk's last group could still beat it, or when the best count is
        /// shared within one group.</summary>
        private static bool RowsByGroups(List<Tgt> pool, int i, PoolGrid pg,
            double tol, ref List<Tgt> bestInl, ref Pt bestU)
        {
            bool fin;
            var groups = pg.KNearestGroups(i, 6, out fin);
            // With no run yet, a line needs more than two plants to be kept.
            var keep = bestInl == null ? 2 : bestInl.Count;
            var t = pool[i];
            var lineMost = int.MinValue;
            var at = -1;
            var rep = 0;
            List<Tgt> repInl = null;
            var repU = default(Pt);
            var outsideMost = int.MinValue;
            for (var g = 0; g < groups.Count; g++)
            {
                var inPage = fin && g == groups.Count - 1;
                foreach (var j in groups[g])
                {
                    // Only partners with a higher index are tried, so each pair of plants is
                    // looked at from its lower index.
                    if (j <= i) continue;
                    var o = pool[j];
                    var dist = G.Dist(t.X, t.Y, o.X, o.Y);
                    if (dist < 1e-6) continue;
                    var U = new Pt((o.X - t.X) / dist, (o.Y - t.Y) / dist);
                    // The grid's line is used when it gives one; otherwise the plain scan.
                    var inl = pg.OnLine(t, U, tol) ?? pool.FindAll(u =>
                        Math.Abs((u.X - t.X) * U.Y - (u.Y - t.Y) * U.X) <= tol);
                    var cnt = inl.Count;
                    // the last group of a finished walk only counts towards
                    // what lies beyond the groups before it
                    if (inPage)
                    {
                        if (cnt > outsideMost) outsideMost = cnt;
                        continue;
                    }
                    // Only ties within the group of the current best count as repeats; a tie in a
                    // later group neither repeats nor replaces it.
                    if (cnt > lineMost)
                    {
                        lineMost = cnt;
                        at = g;
                        rep = 1;
                        repInl = inl;
                        repU = U;
                    }
                    else if (cnt == lineMost && g == at)
                        rep++;
                }
            }
            // A finished walk whose last group holds a larger run than both the kept run and the
            // groups before it is left undecided.
            if (fin && outsideMost > keep && outsideMost > lineMost) return false;
            // With no partner tried, lineMost stays at its minimum and this path keeps the old
            // run.
            if (lineMost <= keep)
            {
                if (ScoreCheck)
                    RowsTurnCheck(pool, i, pg, tol, bestInl, bestU,
                        bestInl, bestU);
                return true;
            }
            // more than one line with the best count in the same group: no
            // single row to keep
            if (rep > 1) return false;
            if (ScoreCheck)
                RowsTurnCheck(pool, i, pg, tol, bestInl, bestU,
                    repInl, repU);
            bestInl = repInl;
            bestU = repU;
            return true;
        }
    }
}
