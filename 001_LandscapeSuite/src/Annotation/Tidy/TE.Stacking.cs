/*
 * Stacks the labels of dense plant masses into ladders beside each mass, and lays ordinary labels
 * quadrant by quadrant. StackPass gets masses from Masses, which joins crowns with union-find and
 * then merges the large groups. It keeps the masses whose own labels mostly fail and takes out
 * every loose label. It places the mass labels on rows along the mass box, hands the others to the
 * relay callback, and then re-lays leftovers and clashes with WideSearch. LayToday, or LayLadder
 * when ladder options are set, commits labels with the fewest clear diagonal quadrants first. Root
 * is the union-find lookup that Masses uses.
 */
namespace LandscapeSuite.Annotation.Tidy
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal static partial class TE
    {
        // --- Dense masses of plants get a stacking ladder ---
        internal static bool StackPass(Ctx c, Action<Ctx, List<Tgt>> relay)
        {
            // A false result means this pass removed and laid nothing; true means every loose
            // label was taken out and laid again here.
            if (!c.O.Stack) return false;
            List<Mass> ms = Masses(c.Crowns.L, c.D);
            if (ms.Count == 0) return false;
            // Label points are always tested at Y + c.Dy against the hulls, here and in each later
            // hull check.
            Func<double, double, bool> inAny = (x, y) => ms.Exists(M => G.PointInPoly(x, y, M.Hull));
            // A tag belongs to a mass only if it is live and evaluated, is an unwired block label,
            // and its target id is one of the mass's plant ids.
            Func<TTag, Mass, bool> mine = (tg, M) =>
                !tg.Kept && tg.Ev != null && tg.Target.Kind == "block" &&
                tg.Target.Wire == null && M.Ids.Contains(tg.Target.Id);
            // A label fails if its point is in any hull, it was forced, Ev.Vis exceeds c.Cap by
            // more than 1e-6, Ev.Rng is positive, or a fresh level-0 Recheck is not clear.
            Func<TTag, bool> fails = tg =>
                inAny(tg.X, tg.Y + c.Dy) || tg.Forced || tg.Ev.Vis > c.Cap + 1e-6 ||
                tg.Ev.Rng > 0 || !Recheck(c, tg.Ev, 0).Clear;
            List<Mass> needs = ms.FindAll(M =>
            {
                // A mass is skipped when its largest original core group has fewer than StackMin
                // crowns.
                if (M.Core < StackMin) return false;
                List<TTag> b = c.Tags.FindAll(tg => mine(tg, M));
                // A mass needs stacking if it has its own labels and the failures reach StackShare
                // of them; a share of 0.5 with 6 labels would need 3 failures.
                return b.Count > 0 && b.FindAll(idx => fails(idx)).Count >= StackShare * b.Count;
            });
            if (needs.Count == 0) return false;
            // Every loose label comes off; those not behind a mass are laid again by the relay.
            Func<TTag, BoxD, bool> inBox = (tg, b) =>
            {
                // The mass box is grown by 2D on every side, with strict bounds, so labels of
                // nearby plants outside the mass ids can also be claimed.
                Anc a = tg.Target.Anchors[0];
                double cj = 2 * c.D;
                return a.X > b.X0 - cj && a.X < b.X1 + cj && a.Y > b.Y0 - cj && a.Y < b.Y1 + cj;
            };
            Func<TTag, Mass> owner = tg =>
            {
                // The first needing mass in list order that claims a label by id or by box gets
                // it, so a label near two masses goes to the earlier one.
                if (tg.Kept || tg.Ev == null || tg.Target.Kind != "block" || tg.Target.Wire != null) return null;
                return needs.Find(M => M.Ids.Contains(tg.Target.Id) || inBox(tg, M.Box));
            };
            List<TTag> behind = c.Tags.FindAll(tg => owner(tg) != null);
            HashSet<string> isBehind = new HashSet<string>();
            Dictionary<string, Mass> sOf = new Dictionary<string, Mass>();
            // sOf records each behind label's mass so the per-mass loop can split them.
            foreach (TTag tg in behind) { isBehind.Add(tg.Id); sOf[tg.Id] = owner(tg); }
            List<Tgt> back = new List<Tgt>();
            // back collects every loose label not owned by a needing mass.
            foreach (TTag tg in c.Tags)
                if (!tg.Kept && !isBehind.Contains(tg.Id)) back.Add(tg.Target);
            HashSet<string> beh = new HashSet<string>();
            foreach (TTag tg in c.Tags) if (!tg.Kept) beh.Add(tg.Id);
            // All loose labels come out together, so the stack slots are searched without any of
            // them in place.
            TakeOut(c, beh);
            // After the take-out, the wire lines of back targets are added again under their
            // target ids.
            foreach (Tgt t in back)
                if (t.Wire != null)
                    foreach (Pt[] w in t.Wire) AddLine(c, w, t.Id, true);
            double D = c.D;
            // Rows on one level are D + step apart, and odd levels sit halfway between them; for
            // example D = 10 and BGap = 2 give step 3 and rowY 6.5.
            double step = Math.Max(0.30 * D, c.BGap);
            double rowY = (D + step) / 2.0;
            List<Tgt> left = new List<Tgt>();
            int mi = 0;
            // place commits a fixed bend on face s with the given landing, unless that spot is not
            // clear or its label falls in a hull. The reason names the face and a 1-based row, and
            // the StackMark ties the tag to mass m.
            Func<Tgt, Pt, int, double, int, int, TTag> place = (t, K, s, land, row, m) =>
            {
                Head h = new Head { Mode = "bend", Side = s, Fixed = true, Land = land, Stacked = true };
                Ev e = EvalTag(c, t, K.X, K.Y, t.Anchors[0], "h", h, 0);
                if (!e.Clear || inAny(e.X, e.Y + c.Dy)) return null;
                TTag tg = Commit(c, e, "stack (" + (s > 0 ? "east" : "west") + ", row " + (row + 1) + ")");
                tg.Stack = new StackMark { Face = s > 0 ? "east" : "west", Row = row, Mass = m };
                MarkStacked(c, tg.Id);
                return tg;
            };
            foreach (Mass M0 in needs)
            {
                c.Check();
                List<TTag> mass = behind.FindAll(tg => sOf[tg.Id] == M0);
                List<Anc> ancs = new List<Anc>();
                foreach (TTag tg in mass) ancs.Add(tg.Target.Anchors[0]);
                // Each plant is added as an anchor with its radius, so the box covers the plant
                // circles as well as the label anchors.
                foreach (Crown pl in M0.Plants) ancs.Add(new Anc { X = pl.X, Y = pl.Y, R = pl.R });
                BoxD box = BoxOfAnc(ancs);
                List<TTag> mb = new List<TTag>(mass);
                // Labels are ordered west to east by anchor X. The western half, the smaller half
                // when the count is odd, goes to face -1 and the rest to +1, so 5 labels split 2
                // west and 3 east.
                G.StableSort(mb, (p, q) => p.Target.Anchors[0].X.CompareTo(q.Target.Anchors[0].X));
                int half = mb.Count / 2;
                List<TE.Slot> plan = StackSide(c, box, mb.GetRange(0, half), -1, inAny);
                plan.AddRange(TE.StackSide(c, box, mb.GetRange(half, mb.Count - half), +1, inAny));
                List<TE.Slot> miss = new List<TE.Slot>();
                // A slot misses when StackSide found no spot for it or place rejected that spot.
                foreach (TE.Slot s in plan)
                    if (!s.Has || place(s.Tg.Target, s.K, s.S, s.Land, s.Row, mi) == null) miss.Add(s);
                double yc = (box.Y0 + box.Y1) / 2.0;
                foreach (TE.Slot sl in miss)
                {
                    Tgt t = sl.Tg.Target;
                    Anc a = t.Anchors[0];
                    // A slot with no face, S of 0, treats east as the outward face.
                    int outward = sl.S != 0 ? sl.S : 1;
                    // Spots along both faces, the outward face first, tried nearest first.
                    List<KeyValuePair<double, object[]>> alts = new List<KeyValuePair<double, object[]>>();
                    foreach (int s in new[] { outward, -outward })
                    {
                        double x = s > 0 ? box.X1 + step : box.X0 - step;
                        // r covers 201 rows centred on the box mid-height. ((r % 2) + 2) % 2 keeps
                        // split at 0 or 1 for negative r, because C# % keeps the sign of r.
                        for (int r = -100; r <= 100; r++)
                        {
                            int split = ((r % 2) + 2) % 2;
                            // Odd rows use the longer landing Landing + D + step and are dropped
                            // when that exceeds LandMax.
                            if (split == 1 && c.Landing + D + step > c.LandMax + 1e-9) continue;
                            Pt p = new Pt(x, yc + r * rowY);
                            // The cost is the distance from the anchor plus D on the inward face,
                            // so the inward face wins only when it is more than D closer.
                            alts.Add(new KeyValuePair<double, object[]>(G.Dist(a.X, a.Y, p.X, p.Y) + (s == outward ? 0 : D),
                                new object[] { p, s, split }));
                        }
                    }
                    G.StableSort(alts, (u, v) => u.Key.CompareTo(v.Key));
                    TTag tg = null;
                    // Only the 80 cheapest spots are tried.
                    for (int i = 0; i < alts.Count && i < 80; i++)
                    {
                        Pt K = (Pt)alts[i].Value[0];
                        int s = (int)alts[i].Value[1];
                        int split = (int)alts[i].Value[2];
                        Pt an = new Pt(a.X, a.Y);
                        // The leg must not cross the leg of a bend already stacked on this mass.
                        bool cross = c.Tags.Exists(q => q.Stack != null && q.Stack.Mass == mi && G.SegsCross(an, K, q.Leader[q.Leader.Count - 1], q.Bend));
                        if (cross) continue;
                        if ((tg = place(t, K, s, split == 1 ? c.Landing + D + step : c.Landing, split, mi)) != null) break;
                    }
                    // Labels with no spot wait in left until the relay has run.
                    if (tg == null) left.Add(t);
                }
                // mi counts masses in the order of needs and is the Mass index stored in each
                // StackMark.
                mi++;
            }
            // The stacked hulls are kept in NoBubble so the clash check below can use them.
            c.NoBubble = needs.ConvertAll<Pt[]>(M => M.Hull);
            relay(c, back);
            foreach (Tgt t in left)
            {
                // Leftovers are committed whether or not the search was clear. RangeWords is added
                // when Fits(w) holds, otherwise ", nothing clear".
                Ev w = WideSearch(c, t);
                Commit(c, w, "wide ladder (no stack room)" + (w.Clear ? "" : (Fits(w) ? RangeWords : ", nothing clear")));
            }
            // Labels that end inside a stacked mass or cross a stacked leg are laid again.
            List<Pt[]> legs = new List<Pt[]>();
            foreach (TTag tg in c.Tags) if (tg.Stack != null)
                legs.Add(new Pt[] { tg.Leader[tg.Leader.Count - 1], tg.Bend });
            // The candidate set is fixed by FindAll before the loop, so tags committed while
            // re-laying are not checked again. A leader crosses a leg when any of its consecutive
            // segments does.
            foreach (TTag tg in c.Tags.FindAll(q =>
                !q.Kept && q.Stack == null && q.Ev != null &&
                (c.NoBubble.Exists(h => G.PointInPoly(q.X, q.Y + c.Dy, h)) ||
                 legs.Exists(l =>
                 {
                     for (int a = 0; a + 1 < q.Leader.Count; a++) if (G.SegsCross(q.Leader[a], q.Leader[a + 1], l[0], l[1])) return true;
                     return false;
                 }))))
            {
                // TakeOut's result allows an undo: if the search is not clear, the wire lines
                // added for the retry are removed and PutBack restores the label as it was.
                TE.Kept h = TakeOut(c, new HashSet<string> { tg.Id });
                if (tg.Target.Wire != null)
                    foreach (Pt[] w in tg.Target.Wire) AddLine(c, w, tg.Id, true);
                Ev e = WideSearch(c, tg.Target);
                if (e.Clear) Commit(c, e, "laid again round the stack");
                else { c.Segs.RemoveWhere(s => s.Owner == tg.Id && s.Wire); TE.PutBack(c, h); }
            }
            return true;
        }
        /// <summary>
        /// The score is the anchor's projection on dir plus its radius. With centred, StackShare
        /// times the cross product of dir with the anchor's offset from the pole, or from the
        /// target point, is subtracted. Block targets return their first anchor, ties keep the
        /// earliest, and no anchors give null.
        /// </summary>
        internal static Anc Extreme(Tgt t, Pt dir, bool centred)
        {
            if (t.Kind == "block") return t.Anchors[0];
            double cx = t.Pole != null ? t.Pole.X : t.X, cy = t.Pole != null ? t.Pole.Y : t.Y;
            Anc best = null; double bestD = double.NegativeInfinity;
            foreach (Anc a in t.Anchors)
            {
                double d = a.X * dir.X + a.Y * dir.Y + a.R;
                if (centred) d -= StackShare * Math.Abs((a.X - cx) * dir.Y - (a.Y - cy) * dir.X);
                if (d > bestD) { bestD = d; best = a; }
            }
            return best;
        }
        /// <summary>
        /// Returns the bend side for a sweep angle in degrees: +1 for a positive cosine and -1 for
        /// a negative one. Both sides are returned when the cosine is within the threshold of zero,
        /// so 0 gives +1, 180 gives -1, and 90 gives +1 then -1.
        /// </summary>
        internal static List<int> SweepSides(double a)
        {
            double c = Math.Cos(a * Math.PI / 180.0);
            if (Math.Abs(c) <= 0.08715574374765817) return new List<int> { +1, -1 };
            return new List<int> { c > 0 ? +1 : -1 };
        }
        /// <summary>
        /// A union-find lookup with path halving: each step points a node at its grandparent, which
        /// changes par in place.
        /// </summary>
        internal static int Root(int[] par, int i) { while (par[i] != i) { par[i] = par[par[i]]; i = par[i]; } return i; }
        /// <summary>
        /// Crowns whose gap is below D are joined. Groups of at least 8 become cores, cores within
        /// 3D are merged, and each merged set becomes a mass with a hull, a box and an id set.
        /// </summary>
        internal static List<Mass> Masses(List<Crown> crowns, double D)
        {
            int n = crowns.Count;
            int[] par = new int[n]; for (int i = 0; i < n; i++) par[i] = i;
            Func<int, int> find = null; find = i => Root(par, i);
            double maxR = 0; foreach (Crown c in crowns) maxR = Math.Max(maxR, c.R);
            // Two crowns that can be joined have centres less than 2*maxR + D apart, so they fall
            // in the same or adjacent cells. The 1e-9 floor keeps the cell size from being zero.
            double cell = Math.Max(1e-9, 2 * maxR + D);
            Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
            // The key packs the cell X into the high 32 bits and XORs in the low 32 bits of the
            // cell Y.
            Func<long, long, long> key = (cx, cy) => (cx << 32) ^ (cy & 0xFFFFFFFFL);
            for (int i = 0; i < n; i++)
            {
                long k = key((long)Math.Floor(crowns[i].X / cell), (long)Math.Floor(crowns[i].Y / cell));
                List<int> l; if (!grid.TryGetValue(k, out l)) { l = new List<int>(); grid[k] = l; }
                l.Add(i);
            }
            for (int i = 0; i < n; i++)
            {
                Crown A = crowns[i]; long cx = (long)Math.Floor(A.X / cell), cy = (long)Math.Floor(A.Y / cell);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                    {
                        List<int> l;
                        if (!grid.TryGetValue(key(cx + dx, cy + dy), out l)) continue;
                        foreach (int j in l)
                        {
                            // Skipping j <= i tests each pair once and never a crown with itself.
                            if (j <= i) continue;
                            Crown B = crowns[j];
                            // The gap is the centre distance minus both radii: radii 2 and 3 at
                            // distance 8 give a gap of 3, which is joined only when D is above 3.
                            if (G.Dist(A.X, A.Y, B.X, B.Y) - A.R - B.R < D) par[find(i)] = find(j);
                        }
                    }
            }
            List<int> roots = new List<int>();
            Dictionary<int, List<Crown>> groups = new Dictionary<int, List<Crown>>();
            for (int i = 0; i < n; i++)
            {
                int r = find(i); List<Crown> g;
                // roots keeps groups in the order of their first crown, so the masses follow the
                // input order.
                if (!groups.TryGetValue(r, out g)) { g = new List<Crown>(); groups[r] = g; roots.Add(r); }
                g.Add(crowns[i]);
            }
            List<List<Crown>> core = new List<List<Crown>>();
            // Smaller groups seed no mass, but their crowns can still join one through the hull
            // test below.
            foreach (int r in roots) if (groups[r].Count >= 8) core.Add(groups[r]);
            int[] p2 = new int[core.Count]; for (int i = 0; i < p2.Length; i++) p2[i] = i;
            Func<int, int> f2 = null; f2 = i => Root(p2, i);
            for (int i = 0; i < core.Count; i++)
                for (int j = i + 1; j < core.Count; j++)
                {
                    bool near = false;
                    foreach (Crown x in core[i])
                        foreach (Crown y in core[j])
                            if (G.Dist(x.X, x.Y, y.X, y.Y) - x.R - y.R < 3 * D) { near = true; break; }
                    if (near) p2[f2(i)] = f2(j);
                }
            List<int> roots2 = new List<int>();
            Dictionary<int, List<Crown>> G2 = new Dictionary<int, List<Crown>>();
            Dictionary<int, int> core2 = new Dictionary<int, int>();
            for (int i = 0; i < core.Count; i++)
            {
                int r = f2(i);
                if (!G2.ContainsKey(r)) { G2[r] = new List<Crown>(); core2[r] = 0; roots2.Add(r); }
                // Core is the largest single core group, not the total: groups of 8 and 12 merge
                // into 20 plants with a Core of 12.
                G2[r].AddRange(core[i]); core2[r] = Math.Max(core2[r], core[i].Count);
            }
            List<Mass> outp = new List<Mass>();
            foreach (int r in roots2)
            {
                List<Crown> grp = G2[r];
                List<Pt> outline = new List<Pt>();
                // Each crown adds 8 points on its circle at 45-degree steps, and the hull of these
                // points outlines the mass.
                foreach (Crown A in grp)
                    for (int k = 0; k < 8; k++)
                    {
                        double d = k * Math.PI / 4.0;
                        outline.Add(new Pt(A.X + A.R * Math.Cos(d), A.Y + A.R * Math.Sin(d)));
                    }
                Pt[] hull = G.Hull(outline).ToArray();
                HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (Crown c in grp) ids.Add(c.Id);
                BoxD box = G.BBoxOf(hull, 0);
                // Any other crown whose centre lies inside the hull joins the mass, with the
                // cheaper box test done first.
                foreach (Crown s in crowns)
                    if (!ids.Contains(s.Id) && s.X >= box.X0 && s.X <= box.X1 && s.Y >= box.Y0 && s.Y <= box.Y1 &&
                        G.PointInPoly(s.X, s.Y, hull)) { ids.Add(s.Id); grp.Add(s); }
                outp.Add(new Mass { Ids = ids, Plants = grp, Hull = hull, Box = box, Core = core2[r] });
            }
            return outp;
        }
        // --- The "today" pass: the labels with the fewest clear quadrants are laid first ---
        private static void LayLadder(Ctx c, List<Tgt> list)
        {
            TidyLadder L = c.O.Ladder;
            double pref = L.Pref > 0 ? L.Pref : TodayPref * c.K;
            // from is never above pref and to never below it, and tries is at least 1.
            double from = Math.Min(L.From > 0 ? L.From : pref * 0.5, pref);
            double to = Math.Max(L.To > 0 ? L.To : pref * 2.0, pref);
            int tries = Math.Max(1, L.Tries > 0 ? L.Tries : 4);
            List<double> lens = new List<double>();
            for (int i = 0; i <= tries; i++)
            {
                // With pref 10 and the defaults 5 to 20 over 4 tries, the lengths are 5, 8.75,
                // 12.5, 16.25 and 20, and sorting by nearness to pref gives 8.75, 12.5, 5, 16.25,
                // 20. A length equal to pref is dropped because pref is always tried first.
                double len = from + (to - from) * i / tries;
                if (Math.Abs(len - pref) > 1e-6) lens.Add(len);
            }
            G.StableSort(lens, (x, y) => Math.Abs(x - pref).CompareTo(Math.Abs(y - pref)));
            double pref2 = L.Angle.HasValue ? L.Angle.Value : 45.0;
            // These are four diagonals at the preferred angle, which defaults to 45. East-pointing
            // ones bend to side +1 and west-pointing ones to -1.
            List<double[]> baseQ = new List<double[]> { new double[] { pref2, 1 }, new double[] { 180 - pref2, -1 }, new double[] { 180 + pref2, -1 }, new double[] { 360 - pref2, 1 } };
            Func<int, List<double[]>> quads = i =>
            {
                if (!L.Mix) return baseQ;
                // With Mix, label i starts at quadrant i % 4 and goes round from there.
                int o = i % 4;
                List<double[]> q = baseQ.GetRange(o, 4 - o); q.AddRange(baseQ.GetRange(0, o));
                return q;
            };
            Func<int, List<double[]>> order = idx =>
            {
                List<double[]> q = quads(idx);
                List<double[]> outp = new List<double[]>();
                HashSet<string> seen = new HashSet<string>();
                List<double> lenses = new List<double> { pref };
                lenses.AddRange(lens);
                Action<double, double, double> put = (a0, len, s) =>
                {
                    // The key rounds the angle to whole degrees and the length to four decimals.
                    // Sweep angles that match a quadrant already tried, or fine steps inside the
                    // same degree, are therefore tried only once.
                    string k = (Math.Round((a0 % 360 + 360) % 360)) + "@" + len.ToString("F4") + "@" + s;
                    if (seen.Add(k)) outp.Add(new double[] { a0, len, s });
                };
                foreach (double[] Q in q) put(Q[0], pref, Q[1]);
                foreach (double len in lens)
                    foreach (double[] Q in q) put(Q[0], len, Q[1]);
                if (!L.Never)
                    foreach (double step in new double[] { L.Coarse, L.Fine })
                        if (step > 0)
                            foreach (double len in lenses)
                                for (double a = 0; a < 360; a += step)
                                    foreach (int s in SweepSides(a)) put(a, len, s);
                // MaxTries truncates the list after duplicates are removed.
                if (L.MaxTries > 0 && outp.Count > L.MaxTries) outp = outp.GetRange(0, L.MaxTries);
                return outp;
            };
            // Area targets measure from their pole and all others from their first anchor.
            Func<Tgt, Anc> anchor = t => t.Kind == "area" ? t.Pole : t.Anchors[0];
            Func<Tgt, double, double, double, Ev> eval = (t, a, len, s) =>
            {
                Anc an = anchor(t);
                Pt u = G.UnitAt(a);
                double d = an.R + len;
                Head h = new Head { Mode = "bend", Side = (int)s };
                return EvalTag(c, t, an.X + u.X * d, an.Y + u.Y * d, an, "h", h, 0);
            };
            List<int[]> rank = new List<int[]>();
            for (int i = 0; i < list.Count; i++) rank.Add(new int[] { i, 0 });
            // Without Tightest every count stays 0 and the stable sort keeps list order. Counts
            // are taken at pref before any of these labels is committed.
            if (L.Tightest)
                foreach (int[] pair in rank)
                {
                    List<double[]> q = quads(pair[0]);
                    int clear = 0;
                    foreach (double[] C in q) if (eval(list[pair[0]], C[0], pref, C[1]).Clear) clear++;
                    pair[1] = clear;
                }
            // Labels with the fewest clear quadrants go first, and ties keep the list order.
            G.StableSort(rank, (u, v) => u[1] != v[1] ? u[1].CompareTo(v[1]) : u[0].CompareTo(v[0]));
            foreach (int[] pair in rank)
            {
                c.Check();
                Tgt t = list[pair[0]];
                Ev first = null, hit = null;
                foreach (double[] Q in order(pair[0]))
                {
                    Ev e = eval(t, Q[0], Q[1], Q[2]);
                    if (first == null) first = e;
                    if (e.Clear) { hit = e; break; }
                }
                // The first clear candidate wins; otherwise the first candidate tried is committed
                // with a reason saying nothing was clear.
                if (first != null) Commit(c, hit != null ? hit : first, hit != null ? "today" : "today, nothing clear");
            }
        }
        private static void LayToday(Ctx c, List<Tgt> list)
        {
            if (c.O.Ladder != null) { LayLadder(c, list); return; }
            double pref = TodayPref * c.K;
            // Each label is tried at the four diagonal quadrants first, then at other leader lengths, then over the whole sweep;
            // if nothing clear is found, the first try is kept.
            Func<Tgt, List<double[]>> quads = t =>
            {
                double k = t.Kind == "area" ? StackMin : 45;
                List<double[]> q = new List<double[]>();
                q.Add(new double[] { k, 1 }); q.Add(new double[] { 180 - k, -1 });
                q.Add(new double[] { 180 + k, -1 }); q.Add(new double[] { 360 - k, 1 });
                return q;
            };
            Func<Tgt, List<double[]>> order = t =>
            {
                // Candidates here are not deduplicated, so the sweep can repeat quadrant tries.
                // The list holds 4 quadrant tries at m = 1, then 24 at the other multipliers, then
                // seven full sweeps.
                List<double[]> q = quads(t), outp = new List<double[]>();
                foreach (double[] Q in q) outp.Add(new double[] { Q[0], 1.0, Q[1] });
                // then the quadrants again at other multiples of the preferred length.
                foreach (double m in new double[] { 0.75, 1.25, 0.5, 1.5, 1.75, 2.0 })
                    foreach (double[] Q in q) outp.Add(new double[] { Q[0], m, Q[1] });
                // then a full sweep every PPitch degrees at every length.
                foreach (double m in new double[] { 1.0, 0.75, 1.25, 0.5, 1.5, 1.75, 2.0 })
                    for (double a = 0; a < 360; a += PPitch)
                        foreach (int s in SweepSides(a)) outp.Add(new double[] { a, m, s });
                return outp;
            };
            Func<Tgt, Anc> anchor = t => t.Kind == "area" ? t.Pole : t.Anchors[0];
            Func<Tgt, double, double, double, Ev> eval = (t, a, m, s) =>
            {
                Anc an = anchor(t);
                Pt u = G.UnitAt(a);
                // m scales pref, so pref 10, m 1.25 and radius 2 put the label point 14.5 from the
                // anchor centre.
                double d = an.R + pref * m;
                Head h = new Head { Mode = "bend", Side = (int)s };
                return EvalTag(c, t, an.X + u.X * d, an.Y + u.Y * d, an, "h", h, 0);
            };
            List<int[]> rank = new List<int[]>();
            for (int i = 0; i < list.Count; i++)
            {
                // Clear counts are always computed here, at the preferred length only.
                int clear = 0;
                foreach (double[] Q in quads(list[i]))
                    if (eval(list[i], Q[0], 1.0, Q[1]).Clear) clear++;
                rank.Add(new int[] { i, clear });
            }
            G.StableSort(rank, (u, v) => u[1] != v[1] ? u[1].CompareTo(v[1]) : u[0].CompareTo(v[0]));
            foreach (int[] pair in rank)
            {
                c.Check();
                Tgt t = list[pair[0]];
                Ev first = null, hit = null;
                foreach (double[] Q in order(t))
                {
                    Ev e = eval(t, Q[0], Q[1], Q[2]);
                    if (first == null) first = e;
                    if (e.Clear) { hit = e; break; }
                }
                if (first != null) Commit(c, hit != null ? hit : first, hit != null ? "today" : "today, nothing clear");
            }
        }
    }
}
