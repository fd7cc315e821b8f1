using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    internal static partial class TE
    {
        #region Joining a tag beside the others of its column

        /// <summary>Moves the tags standing beside a column in to join it, all at once
        /// where that lines up, else one at a time. Returns how many moved; the reason
        /// the whole column did not all come, if it did not, is added to ColumnNote.</summary>
        // Nothing that would then sit level with the other column is moved, and a move
        // that would touch a tag is not made: the column follows only AT WORST where it
        // was, or it does not move at all.
        private static int JoinBeside(Ctx c, List<TTag> tags, List<int> col, double edge,
                                      double gap, HashSet<string> tried)
        {
            double tol = StackShare * c.K;
            int s0 = tags[col[0]].Side;
            List<double> xs = tags.ConvertAll(delegate(TTag t) { return t.X; });
            List<double> ys = tags.ConvertAll(delegate(TTag t) { return t.Y; });
            List<int> sides = tags.ConvertAll(delegate(TTag t) { return t.Side; });
            List<double> want = tags.ConvertAll(
                delegate(TTag t) { return t.Anchor != null ? t.Anchor.X : t.X; });

            // The tags beside the column that may be moved.
            List<int> joiners = BesideOf(xs, ys, sides, want, col, edge, c.HW, c.HH,
                                         gap, tol, true).FindAll(
                delegate(int j) { return Movable(tags[j]); });
            if (joiners.Count == 0) return 0;
            // A column and its joiners are tried only once.
            List<string> asked = new List<string>();
            foreach (int i in col) asked.Add(tags[i].Id);
            asked.Sort(StringComparer.Ordinal);
            List<string> gone = new List<string>();
            foreach (int i in joiners) gone.Add(tags[i].Id);
            gone.Sort(StringComparer.Ordinal);
            // The key is the sorted ids of the column plus the sorted ids of the joiners. The same
            // set met in another order still counts as already tried.
            if (!tried.Add(string.Join(",", asked.ToArray()) + "+" + string.Join(",", gone.ToArray())))
                return 0;
            // The tag ends up just behind the edge-side column of the others, so the
            // joiner nearest the edge is set first — the farther ones do not trip on it.
            G.StableSort(joiners, delegate(int p, int q) {
                // Distance from the tag's edge-side face, x − side·HW, to the edge. The nearest
                // joiner goes first.
                return Math.Abs(xs[p] - s0 * c.HW - edge).CompareTo(
                    Math.Abs(xs[q] - s0 * c.HW - edge)); });
            // One way: the picked tags and ALL the joiners, set as one. The search for
            // further tags of the column is bounded.
            string why = "";
            List<int> all = new List<int>(col);
            List<int> set = new List<int>(col);
            set.AddRange(joiners);
            // At most three rounds of pulling in extra tags. Each round looks beside the set as it
            // has grown so far.
            for (int round = 0; round < 3; round++)
            {
                // Tags already standing at the column's edge beside the set come with it.
                List<int> extra = BesideOf(xs, ys, sides, want, set, edge, c.HW, c.HH,
                                           gap, tol, false).FindAll(
                    delegate(int j) {
                        // Only tags whose face already lies within `tol` of the edge come along
                        // with the set.
                        return Movable(tags[j]) && Math.Abs(xs[j] - s0 * c.HW - edge) <= tol; });
                if (extra.Count == 0) break;
                // Extras go into `all` as column members, not into `joiners`. This means that they
                // are laid at their own height, not at their anchor's height.
                set.AddRange(extra); all.AddRange(extra);
            }
            // With a single joiner the all-at-once attempt would be the same as the one-at-a-time
            // loop below, so it is skipped.
            if (joiners.Count > 1)
            {
                if (JoinColumn(c, tags, all, joiners, edge, s0, gap, out why))
                {
                    ColumnNote += "beside a column of " + col.Count + ": " + joiners.Count
                                  + " joined at once; ";
                    return joiners.Count;
                }
                why = "all: " + why;
            }

            // They cannot all come at once, so they come one at a time — each one
            // set forming the column with the picked tags and the ones already in it.
            List<int> grown = new List<int>(all);
            int moved = 0;
            foreach (int pick in joiners)
            {
                c.Check();
                string one;
                // Every joiner is laid against `grown`, which holds the column and the joiners
                // already placed. A later joiner therefore has to fit round the earlier ones.
                if (JoinColumn(c, tags, grown, new List<int>(new int[] { pick }),
                               edge, s0, gap, out one))
                {
                    grown.Add(pick);
                    moved++;
                }
                else why += (why.Length > 0 ? ", " : "") + "#"
                           + (pick + 1) + ": " + one;
            }
            ColumnNote += "beside a column of " + col.Count + ": " + moved + " of "
                          + joiners.Count + " joined (" + why + "); ";
            return moved;
        }

        /// <summary>Lines a column of tags up on one landing, in stack order, swapping any
        /// two whose leaders cross. The result is judged in ROUGH and then put down only if
        /// no tag of it comes out worse; otherwise nothing moves and the reason is given.</summary>
        private static bool AlignColumn(Ctx c, List<TTag> tags, List<int> col, double edge, int s,
                                        double gap, bool atArrow, out string why)
        {
            why = "";
            foreach (int i in col) if (!Movable(tags[i])) { why = "a tag already in the drawing"; return false; }
            Func<int, double> want = delegate(int i) { return atArrow ? tags[i].Anchor.Y : tags[i].Y; };

            // The column is laid down in stack order, so a lower tag never covers a higher one.
            List<int> ord = new List<int>(col);
            ord.Sort(delegate(int a, int b) {
                if (want(a).CompareTo(want(b)) != 0) return want(a).CompareTo(want(b));
                if (tags[a].Y.CompareTo(tags[b].Y) != 0) return tags[a].Y.CompareTo(tags[b].Y);
                return a.CompareTo(b); });
            int nTags = ord.Count;

            // One landing for the whole column: where most of its tags already stand,
            // else the landing this engine works to.
            double land = ColumnLanding(c, tags, ord);
            List<TTag> trial = null; List<KeyValuePair<int, TTag>> moves = null;
            // An order already laid is not laid and judged again.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // At most n² + 1 lay-downs. Each one swaps the first crossing pair it finds, and the
            // `seen` check stops as soon as an order comes round again.
            for (int n = 0; n <= nTags * nTags; n++)
            {
                // An order that has already been laid means the swaps are cycling. The loop stops
                // and the last lay-down is judged as it stands.
                if (!seen.Add(string.Join(",", ord.ConvertAll(delegate(int q) { return q.ToString(); }).ToArray()))) break;
                if (!LayColumn(c, tags, ord, want, edge, s, gap, land, out trial, out moves))
                { why = "a leader folds back"; return false; }
                int pa, pb;
                if (!CrossIn(trial, ord, out pa, out pb)) break;
                int sw = ord[pa]; ord[pa] = ord[pb]; ord[pb] = sw;
            }
            // `moves` is always set here, because the loop lays the column at least once before it
            // can end.
            if (moves.Count == 0) { why = "nothing to move"; return false; }

            // Judged in ROUGH first.
            why = ColumnFault(c, tags, trial, moves);
            if (why != null) return false;
            // The finished column is put down ONLY if no tag of it comes out worse than
            // it went in.
            if (!ApplyNoWorse(c, tags, moves)) { why = "more red round it"; return false; }
            why = "";
            return true;
        }

        // A column normally comes to rest on the landing most of it already stands on.
        private static double ColumnLanding(Ctx c, List<TTag> tags, List<int> ord)
        {
            Dictionary<long, int> count = new Dictionary<long, int>();
            double best = c.Landing; int bestCount = 0;
            foreach (int i in ord)
            {
                // Landings are bucketed by BendTolDeg·K, so landings within that step count
                // together. The value kept is the first tag's own landing in the biggest bucket,
                // not the bucket's rounded centre.
                long key = (long)Math.Round(LandOf(tags[i]) / (BendTolDeg * c.K));
                int n; count.TryGetValue(key, out n); count[key] = n + 1;
                // The comparison is strict, so on a tie the bucket reached first in `ord` wins.
                if (n + 1 > bestCount) { bestCount = n + 1; best = LandOf(tags[i]); }
            }
            // A landing outside the allowed range falls back to the engine's own.
            if (best < c.LandMin - 1e-9 || best > c.LandMax + 1e-9) best = c.Landing;
            return best;
        }

        // Lays the tags of `ord` down as one column on side `s` of `edge`, each at least
        // a pitch below the one before it and as near its wanted height as that allows,
        // every leader bending at `land` from the edge (or a little less where the anchor
        // is nearer). Returns false where a leader would fold back on itself.
        private static bool LayColumn(Ctx c, List<TTag> tags, List<int> ord, Func<int, double> want,
                                      double edge, int s, double gap, double land,
                                      out List<TTag> trial, out List<KeyValuePair<int, TTag>> moves)
        {
            int n = ord.Count;
            double pitch = 2 * c.HH + gap;
            double cornerX = edge - s * land;
            // The heights come from an isotonic regression on the wanted heights less a
            // pitch per place: neighbouring places that would come out of order are
            // pooled to their mean.
            double[] fp = new double[n], w = new double[n];
            int[] cnt = new int[n];
            int m = 0;
            for (int k = 0; k < n; k++)
            {
                // The wanted height less k pitches takes the spacing out of the problem. Ordering
                // these values then only has to keep them non-decreasing.
                fp[m] = want(ord[k]) - k * pitch; w[m] = 1.0; cnt[m] = 1; m++;
                // Pooling runs while the earlier block's value is above the later one. The values
                // it leaves rise with the place, so each tag sits at least a pitch past the one
                // before it.
                while (m > 1 && fp[m - 2] > fp[m - 1])
                {
                    double wt = w[m - 2] + w[m - 1];
                    fp[m - 2] = (fp[m - 2] * w[m - 2] + fp[m - 1] * w[m - 1]) / wt;
                    w[m - 2] = wt; cnt[m - 2] += cnt[m - 1]; m--;
                }
            }
            double[] lo = new double[n];
            int idx = 0;
            // Each pooled block holds one mean of (wanted height − k·pitch); adding idx·pitch back
            // spaces the tags exactly a pitch apart inside a block. Example: pitch 2, wanted
            // heights 10 and 9 give 10 and 7, already in order, so the tags stay at 10 and 9.
            for (int b = 0; b < m; b++) for (int j = 0; j < cnt[b]; j++) { lo[idx] = fp[b] + idx * pitch; idx++; }

            trial = new List<TTag>(tags);
            moves = new List<KeyValuePair<int, TTag>>();
            for (int k = 0; k < n; k++)
            {
                int i = ord[k]; TTag t = tags[i];
                // A tag already at its height and on the column's edge is left out of the moves,
                // so an unchanged column gives no moves at all.
                if (Math.Abs(t.Y - lo[k]) < 1e-9 && Math.Abs(t.X - t.Side * c.HW - edge) <= 1e-9) continue;
                // With level leaders an area's arrow is taken level with the tag, but only
                // where that point lies on the column's own side of the corner.
                Anc anc = t.Anchor;
                if (t.Target.Kind == "area" && c.O.LevelLeaders)
                {
                    List<Pt[]> level = t.Target.Poly ?? (t.Target.Src != null ? t.Target.Src.Rings : null);
                    if (level != null && level.Count > 0)
                    {
                    Anc lk = LevelArrow(c, level, new Pt(cornerX, lo[k]));
                    // The level point is used only where it lies at or behind the corner, on the
                    // column's own side. A point past the corner would make the leader turn back.
                    if (lk != null && s * (lk.X - cornerX) <= 0) anc = lk;   // on its ring's own side
                    }
                }
                // Exactly `land` from the edge, unless the anchor is nearer and a shorter
                // landing still fits.
                double tgt = land;
                double gapTo = -s * (anc.X - edge);
                // The shorter landing is taken only while it stays at least LandMin. The 0.02·K
                // margin keeps the corner just short of the anchor rather than on it.
                if (gapTo < land + 1e-9 && gapTo - 0.02 * c.K >= c.LandMin - 1e-9)
                    tgt = gapTo - 0.02 * c.K;

                Head h = new Head();
                h.Mode = "bend"; h.Fixed = true; h.Side = s; h.Land = tgt; h.Stacked = true;
                Asm a = Assemble(c, edge - s * tgt, lo[k], anc, h);
                // One folding or self-crossing leader rejects the whole lay-down, because the
                // column is only put down as a whole.
                if (a.Fold || a.Self) return false;      // the whole column comes to no good

                TTag u = t.Clone();
                u.X = a.B.X; u.Y = a.B.Y; u.Side = a.S; u.Land = a.Land; u.Bend = a.K; u.Anchor = anc;
                u.Leader = new List<Pt>(new Pt[] { a.E, a.K, a.A });
                if (!IsStacked(u)) u.Gathered = true;
                u.How = t.How + "; lined up in its column";
                trial[i] = u;
                moves.Add(new KeyValuePair<int, TTag>(i, u));
            }
            return true;
        }

        private static bool CrossIn(List<TTag> trial, List<int> ord, out int pa, out int pb)
        {
            pa = pb = -1;
            for (int a = 0; a < ord.Count; a++)
                for (int b = a + 1; b < ord.Count; b++)
                    if (LeadersCross(trial[ord[a]].Leader, trial[ord[b]].Leader))
                    { pa = a; pb = b; return true; }
            return false;
        }

        private static string ColumnFault(Ctx c, List<TTag> tags, List<TTag> trial,
                                          List<KeyValuePair<int, TTag>> moves)
        {
            // Every moved tag is judged by the engine's rules against where it stood:
            // no new touching, no tighter gap, no more plants or areas crossed, no new
            // amber, no leader newly along its row.
            List<Bub> was = tags.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
            List<Bub> now = trial.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
            foreach (KeyValuePair<int, TTag> mv in moves)
            {
                int i = mv.Key; TTag was_ = tags[i]; TTag now_ = mv.Value;
                int hits = LeaderHits(c, was_.Leader, was_.Target).Crowns;
                Cand its = Judge(c, tags, was, i, was_, hits, was_.Leader);
                // Judge writes its stop reasons into the shared `_why`. The counts from judging
                // the old state are set aside, so `stops` holds only the counts for the new state,
                // and then they are put back.
                int[] other2 = _why; _why = new int[WhyNames.Length];
                Cand fin = Judge(c, trial, now, i, now_, hits, was_.Leader);
                int[] stops = _why; _why = other2;
                if (fin == null)
                {
                    string why = "a signed rule";
                    // The last rule with a non-zero count is the one reported.
                    for (int t = 0; t < stops.Length; t++)
                        if (stops[t] > 0) why = WhyNames[t];
                    return why + " (#" + (i + 1) + ")";
                }
                if (fin.Touch > 0)
                    return "touches a tag (#" + (i + 1) + (fin.Blocker >= 0 ? " on #" + (fin.Blocker + 1) : "") + ")";
                // A tag with no old judgement is compared against a tight count of zero.
                if (fin.Tight > (its != null ? its.Tight : 0))
                    return "nearer than Gap Between Tags (#" + (i + 1) + ")";
                if (PlantsCrossed(c, now_.Leader, now_.Target) > PlantsCrossed(c, was_.Leader, was_.Target))
                    return "crosses a plant (#" + (i + 1) + ")";
                if (AreasOf(c, now_) > AreasOf(c, was_))
                    return "crosses another area (#" + (i + 1) + ")";
                // A tag may not turn amber or red.
                if (Amber(c, now_) && !Amber(c, was_))
                    return "outside Leader Length (#" + (i + 1) + ")";
                // A leader newly along its row is not an improvement either.
                if (AlongRow(c, now_) && !AlongRow(c, was_) || SlantFar(c, now_) && !SlantFar(c, was_))
                    return "along its row (#" + (i + 1) + ")";
            }
            // The whole finished column is judged as a whole: no lane made worse.
            if (!LanesKept(c, tags, trial)) return "the Leader Corridor";
            return null;
        }

        // Makes the joiners join the column `baseSet`: the column keeps its order, and
        // every way of merging the joiners into it (every order of up to four joiners,
        // else their order by anchor height) is laid down, judged in ROUGH, and costed
        // by how far the tags move; the cheapest that is put down without anything
        // coming out worse is kept.
        private static bool JoinColumn(Ctx c, List<TTag> tags, List<int> baseSet, List<int> joiners,
                                       double edge, int s, double gap, out string why)
        {
            why = "";
            foreach (int i in baseSet) if (!Movable(tags[i])) { why = "a tag already in the drawing"; return false; }

            // The column's own order and landing stay as they are; the joiners are added to it.
            List<int> ord = new List<int>(baseSet);
            ord.Sort(delegate(int a, int b) { return tags[a].Y.CompareTo(tags[b].Y) != 0 ? tags[a].Y.CompareTo(tags[b].Y) : a.CompareTo(b); });
            HashSet<int> jn = new HashSet<int>(joiners);
            // Joiners aim for their anchor's height. Tags already in the column keep their present
            // height, so the column does not move up or down to take them in.
            Func<int, double> want = delegate(int i) { return jn.Contains(i) ? tags[i].Anchor.Y : tags[i].Y; };
            List<int> withJoiners = new List<int>(ord); withJoiners.AddRange(joiners);
            double land = ColumnLanding(c, tags, withJoiners);
            List<List<int>> seqs = new List<List<int>>();
            List<int> jsOrd = new List<int>(joiners);
            jsOrd.Sort(delegate(int a, int b) { return tags[a].Anchor.Y.CompareTo(tags[b].Anchor.Y) != 0 ? tags[a].Anchor.Y.CompareTo(tags[b].Anchor.Y) : a.CompareTo(b); });
            // Where there are four or fewer joiners there are at most 24 orders; above
            // that the joiners come in taken in order of their anchors.
            if (jsOrd.Count <= 4) Permute(jsOrd, 0, seqs); else seqs.Add(jsOrd);

            // Every arrangement that passes the rough judgement is kept with its cost;
            // where none does, the last reason found is reported.
            List<KeyValuePair<double, List<KeyValuePair<int, TTag>>>> found =
                new List<KeyValuePair<double, List<KeyValuePair<int, TTag>>>>();
            int nAll = ord.Count, nJ = jsOrd.Count, tried = 0, crossed = 0;
            string lastGroup = null;
            int[] set = new int[nJ];
            foreach (List<int> seq in seqs)
            {
                // `set` holds one slot per joiner and never decreases along the sequence. Every
                // joiner goes in before column slot set[j], and a value of nAll places it after
                // the whole column.
                for (int j = 0; j < nJ; j++) set[j] = 0;     // joiners taken in before column slot i
                while (true)
                {
                    // The count of tried arrangements runs across every sequence. After 4000 in
                    // total the search stops, even partway through.
                    if (++tried > 4000) break;
                    if (tried % 64 == 0) c.Check();
                    // Each joiner goes in before the column slot its `set` value names
                    // (nAll puts it after the whole column).
                    List<int> ordJ = new List<int>(nAll + nJ);
                    int joiner = 0, slot;
                    for (slot = 0; slot <= nAll; slot++)
                    {
                        while (joiner < nJ && set[joiner] == slot) ordJ.Add(seq[joiner++]);
                        if (slot < nAll) ordJ.Add(ord[slot]);
                    }
                    List<TTag> trial; List<KeyValuePair<int, TTag>> moves;
                    if (LayColumn(c, tags, ordJ, want, edge, s, gap, land, out trial, out moves) && moves.Count > 0)
                    {
                        // An arrangement whose leaders cross is counted and skipped.
                        int pa, pb;
                        // The condition `crossed++ >= 0` is always true. It only counts the
                        // crossing arrangement, which is then skipped.
                        if (CrossIn(trial, ordJ, out pa, out pb) && crossed++ >= 0) { }
                        else
                        {
                            string fault = ColumnFault(c, tags, trial, moves);
                            if (fault == null)
                            {
                                double cost = 0;
                                foreach (KeyValuePair<int, TTag> mv in moves)
                                    cost += Math.Abs(mv.Value.Y - tags[mv.Key].Y) + 0.5 * Math.Abs(mv.Value.Y - mv.Value.Anchor.Y);
                                found.Add(new KeyValuePair<double, List<KeyValuePair<int, TTag>>>(cost, moves));
                            }
                            else lastGroup = fault;
                        }
                    }
                    // The next non-decreasing assignment of slots to joiners.
                    int c2 = nJ - 1;
                    while (c2 >= 0 && set[c2] == nAll) c2--;
                    if (c2 < 0) break;
                    set[c2]++;
                    // Every slot after the one raised is reset to its new value. This gives the
                    // next non-decreasing assignment, so each interleaving comes up exactly once.
                    for (int q = c2 + 1; q < nJ; q++) set[q] = set[c2];
                }
            }
            if (found.Count == 0)
            {
                why = (lastGroup ?? "every place crosses a leader") + " (" + tried + " tried, " + crossed + " with leaders crossing)";
                return false;
            }
            found.Sort(delegate(KeyValuePair<double, List<KeyValuePair<int, TTag>>> a, KeyValuePair<double, List<KeyValuePair<int, TTag>>> b) { return a.Key.CompareTo(b.Key); });
            // The cheapest arrangements are put down in turn, never taken worse than
            // they stand.
            for (int f = 0; f < found.Count && f < 6; f++)
                if (ApplyNoWorse(c, tags, found[f].Value)) return true;
            why = "more red round it";
            return false;
        }
        #endregion

        // Permutations of `a` from `at` on.
        private static void Permute(List<int> a, int at, List<List<int>> outp)
        {
            if (at >= a.Count) { outp.Add(new List<int>(a)); return; }
            for (int j = at; j < a.Count; j++)
            {
                int sw = a[at]; a[at] = a[j]; a[j] = sw;
                Permute(a, at + 1, outp);
                sw = a[at]; a[at] = a[j]; a[j] = sw;
            }
        }

        private static bool LeadersCross(List<Pt> a, List<Pt> b)
        {
            if (a == null || b == null) return false;
            for (int i = 0; i + 1 < a.Count; i++)
                for (int j = 0; j + 1 < b.Count; j++)
                    if (G.SegsCross(a[i], a[i + 1], b[j], b[j + 1])) return true;
            return false;
        }

        private static bool Amber(Ctx c, TTag t)
        {
            double hits; bool amber, red, clear;
            TidyEngine.Judge(StubOf(t), LandOf(t), IsStacked(t), c.LFrom, c.Cap,
                             c.LandMax, RTol(c), LTol(c), out hits, out amber, out red, out clear);
            return amber || red;
        }

        /// <summary>Combs a tag together with the tags of its row: windows of 3, 5 and 7
        /// tags around it, in order along the row, are tried, and the first group that
        /// CombGroup can set is kept.</summary>
        internal static bool CombAround(Ctx c, List<TTag> tags, int i, out string how)
        {
            how = "no comb round it";
            if (c.RowMap == null || RowOf(c, tags[i]) == null) return false;
            List<int> group = null;
            foreach (List<int> g in RowGroups(c, tags)) if (g.Contains(i)) { group = g; break; }
            if (group == null || group.Count < 2) return false;
            TRow row = RowOf(c, tags[group[0]]);
            // The group in order along the row, by its anchors.
            List<int> ordered = new List<int>(group);
            G.StableSort(ordered, delegate(int a, int b) {
                double pa = tags[a].Anchor.X * row.Ux + tags[a].Anchor.Y * row.Uy;
                double pb = tags[b].Anchor.X * row.Ux + tags[b].Anchor.Y * row.Uy;
                return pa.CompareTo(pb); });
            int ci = ordered.IndexOf(i), n = ordered.Count;
            // Each window is centred on the tag, starts at it, or ends at it; a window
            // already tried is not tried again.
            HashSet<string> gtried = new HashSet<string>(StringComparer.Ordinal);
            // While the comb runs, at most one mend is allowed. The finally block turns the cap
            // off again even when Check throws.
            _mendCap = true; _mendsLeft = 1;
            try
            {
            foreach (int len in new int[] { 3, 5, 7 })
            {
                // A window may be one longer than the group. The clamping below then trims it to
                // the whole row.
                if (len > n + 1) break;
                foreach (int pos in new int[] { ci - len / 2, ci, ci - len + 1 })
                {
                    // The window start is clamped into the row. `re` is capped at the last tag, so
                    // a short row gives a shorter window.
                    int rs = Math.Max(0, Math.Min(pos, n - len)), re = Math.Min(n - 1, rs + len - 1);
                    // The window must still hold the tag and at least two tags after the clamping.
                    if (rs > ci || re < ci || re - rs < 1) continue;
                    if (!gtried.Add(rs + ":" + re)) continue;
                    c.Check();
                    List<int> gg = ordered.GetRange(rs, re - rs + 1);
                    string gWhen; bool gMended;
                    if (CombGroup(c, tags, gg, i, out gWhen, out gMended))
                    {
                        how = "combed square with " + (gg.Count - 1) + " of its row"
                              + (gMended ? ", the touching round it mended" : "");
                        tags[i].How = how; return true;
                    }
                }
            }
            }
            finally { _mendCap = false; }
            return false;
        }

        private static List<List<int>> RowGroups(Ctx c, List<TTag> tags)
        {
            Dictionary<string, List<int>> by = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (int i = 0; i < tags.Count; i++)
            {
                TTag t = tags[i];
                if (!Movable(t) || RowOf(c, t) == null) continue;
                string sid = SrcId(t);
                List<int> g;
                if (!by.TryGetValue(sid, out g)) by[sid] = g = new List<int>();
                g.Add(i);
            }
            // Rows that hold one another's targets as members and run (nearly) parallel
            // are one comb.
            Dictionary<string, string> parent = new Dictionary<string, string>(StringComparer.Ordinal);
            Func<string, string> find = null;
            find = delegate(string x) {
                string p;
                // Find with path compression. Every id on the path is pointed straight at the
                // root.
                if (!parent.TryGetValue(x, out p) || p == x) return x;
                string r = find(p); parent[x] = r;
                return r; };
            foreach (KeyValuePair<string, TRow> kv in c.RowMap)
            {
                if (!by.ContainsKey(kv.Key)) continue;
                foreach (TidyTarget mm in kv.Value.Members)
                {
                    if (mm.Id == null || mm.Id == kv.Key || !by.ContainsKey(mm.Id)) continue;
                    TRow other; if (!c.RowMap.TryGetValue(mm.Id, out other)) continue;
                    // |cos| ≥ 0.966 means the two rows are within about 15° of parallel, in either
                    // direction.
                    if (Math.Abs(other.Ux * kv.Value.Ux + other.Uy * kv.Value.Uy) < 0.966) continue;
                    string ra = find(kv.Key), rb = find(mm.Id);
                    if (ra != rb) parent[ra] = rb;
                }
            }
            Dictionary<string, List<int>> merged = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            List<string> roots = new List<string>();
            foreach (KeyValuePair<string, List<int>> kv in by)
            {
                string r = find(kv.Key);
                List<int> g;
                if (!merged.TryGetValue(r, out g)) { merged[r] = g = new List<int>(); roots.Add(r); }
                g.AddRange(kv.Value);
            }
            List<List<int>> groups = new List<List<int>>();
            // Groups come in the order their first row was met. Each group is sorted by tag index,
            // so the result repeats from run to run.
            foreach (string r in roots) { List<int> g = merged[r]; g.Sort(); groups.Add(g); }
            return groups;
        }

        private static int LookOf(Ctx c, TTag t)
        {
            if (t.Leader == null || t.Leader.Count < 2) return 0;
            int penalty = 0;
            // Reaching along the row ties callouts together in an unreadable way.
            if (AlongRow(c, t)) penalty += 2;
            if (SlantFar(c, t)) penalty += 2;
            TRow row = RowOf(c, t);
            // A last segment that is not square to the row is clumsier.
            if (row != null && !TidyRows.Square(row, t.Leader[t.Leader.Count - 2], t.Leader[t.Leader.Count - 1])) penalty++;
            return penalty;
        }

        private static List<int> NearOf(Ctx c, List<TTag> a, List<TTag> b, IList<int> ids)
        {
            // Taken from the group's own leaders and tag boxes, and grown by a tag's
            // width and height (twice) plus its offset — a neighbour whose box stands
            // a little past the group's is still near it.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (List<TTag> L in new List<TTag>[] { a, b }) foreach (int i in ids)
                {
                    TTag t = L[i]; if (t.Leader == null) continue;
                    BoxD r = G.BBoxOf(t.Leader, 0);
                    minX = Math.Min(minX, Math.Min(r.X0, t.X - c.HW));
                    minY = Math.Min(minY, Math.Min(r.Y0, t.Y + c.Dy - c.HH));
                    maxX = Math.Max(maxX, Math.Max(r.X1, t.X + c.HW));
                    maxY = Math.Max(maxY, Math.Max(r.Y1, t.Y + c.Dy + c.HH)); }
            // The margin is 2·(HW + HH) + |Dy|. Example: HW 3, HH 1 and Dy −0.5 give 8.5 on every
            // side.
            double inf = 2 * (c.HW + c.HH) + Math.Abs(c.Dy);
            minX -= inf; minY -= inf; maxX += inf; maxY += inf;
            HashSet<int> gset = new HashSet<int>(ids); List<int> outp = new List<int>();
            for (int i = 0; i < a.Count; i++)
            {
                // Members of the group are always in the result, even those without a leader.
                if (gset.Contains(i)) { outp.Add(i); continue; }
                TTag t = a[i]; if (t.Leader == null) continue;
                BoxD r = G.BBoxOf(t.Leader, 0);
                double x0 = Math.Min(r.X0, t.X - c.HW), x1 = Math.Max(r.X1, t.X + c.HW);
                double ly0 = Math.Min(r.Y0, t.Y + c.Dy - c.HH), ly1 = Math.Max(r.Y1, t.Y + c.Dy + c.HH);
                if (x1 < minX || x0 > maxX || ly1 < minY || ly0 > maxY) continue;
                outp.Add(i);
            }
            return outp;
        }

        private static bool LanesKept(Ctx c, List<TTag> was, List<TTag> now)
        {
            List<Bub> b2 = now.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
            for (int j = 0; j < now.Count; j++)
                if (!ReferenceEquals(was[j], now[j]) && now[j].Leader != null
                    && !ClearOfLanes(c, now, b2, j, now[j])) return false;
            return true;
        }

        private static void RedPairs(Ctx c, List<TTag> tags, List<int> near, out int red, out int pairs)
        {
            List<Bub> bub = tags.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
            red = 0;
            foreach (int i in near) if (RedAt(c, tags, bub, i)) red++;
            pairs = TouchPairs(c, tags, bub, near);
        }

        /// <summary>How far along (dx, dy) the tag's target reaches from its anchor: an area's
        /// whole polygon (every ring), not only the ring the leader ends on. A non-area target
        /// is its fixed radius.</summary>
        private static double ExitAlong(TTag t, double dx, double dy)
        {
            Anc an = t.Anchor;
            double reach = 0;
            if (t.Target.Kind == "area")
            {
                List<Pt[]> rings = t.Target.Src != null ? t.Target.Src.Rings : null;
                if (rings == null && t.Target.Poly != null) rings = t.Target.Poly;
                if (rings != null)
                    foreach (Pt[] rg in rings)
                    {
                        if (rg == null) continue;
                        // The reach is the largest projection of any vertex onto (dx, dy) and
                        // never goes below zero. (dx, dy) is taken to be a unit vector.
                        foreach (Pt v in rg) reach = Math.Max(reach, (v.X - an.X) * dx + (v.Y - an.Y) * dy);
                    }
            }
            else reach = Math.Max(an.R, t.Target.R);
            return reach;
        }

        /// <summary>Whether the tag's leader goes straight along (dx, dy) — its last segment
        /// stays within about 3 degrees of the direction, in either travel sense.</summary>
        private static bool Straight(TTag t, double dx, double dy)
        {
            if (t.Leader == null || t.Leader.Count < 2) return false;
            Pt prev = t.Leader[t.Leader.Count - 2], last = t.Leader[t.Leader.Count - 1];
            double vx = prev.X - last.X, vy = prev.Y - last.Y, len = Math.Sqrt(vx * vx + vy * vy);
            // A last segment of zero length counts as straight.
            if (len < 1e-12) return true;
            // The absolute value accepts either direction of travel. cos 3° ≈ 0.9986.
            return Math.Abs(vx * dx + vy * dy) / len >= 0.9986;  // ≈ 3°
        }
    }
}
