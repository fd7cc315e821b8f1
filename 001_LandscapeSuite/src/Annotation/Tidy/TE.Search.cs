/*
 * Finds and reworks spots for tags, each a bubble with a leader back to its target. WideSearch
 * sweeps a ladder of headings and landing distances around the target's anchors. It screens each
 * spot cheaply with QuickClear and counts crossed plants with LeaderCrowns, and when nothing
 * passes it ranks a full evaluation of every spot by clash key. Rescue runs passes over tags that
 * still clash or cross plants: it takes each out, re-searches it with WideSearch, and then either
 * commits the new spot or puts the old one back. StackSide spreads one side's tags over free slots
 * beside a rectangle, using dynamic programming and then pair swaps that uncross leaders.
 */
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    // ---- The search ------------------------------------------------
    internal static partial class TE
    {
        // ---- A clear spot inside the range -------------------------
        internal static bool Fits(Ev ev) { return ev.F.Hard == 0 && ev.F.Crowns == 0 && ev.L.Hard == 0; }
        /// <summary>
        /// Same test as the overload above: a spot fits when F has no hard hits and no crowns and L
        /// has no hard hits, whatever its bubble hits, cover or range breaks.
        /// </summary>
        internal static bool Fits(Chk k) { return k.F.Hard == 0 && k.F.Crowns == 0 && k.L.Hard == 0; }

        // ---- Sorting -----------------------------------------------
        // Bubble hits and hard clashes lead, then cover. When plants win, the crowns
        // are weighed before the range breaks; otherwise the range comes first.
        private static double[] KeyOf(bool plantsWin, Hits f, Hits l, int rng, double vis)
        {
            // Bubble and hard hits are summed over f and l, but only f's cover counts. Example:
            // two keys tie on the first three entries, one with rng 1 and no crowns, the other
            // with rng 0 and two crowns. Here the second sorts first; with plants winning, the
            // first does.
            if (!plantsWin) return new double[] { f.Bub + l.Bub, f.Hard + l.Hard, f.Cover, rng, f.Crowns, l.Crowns, vis };
            return new double[] { f.Bub + l.Bub, f.Hard + l.Hard, f.Cover, f.Crowns, l.Crowns, rng, vis };
        }
        /// <summary>
        /// Compares the keys entry by entry, and entries within 1e-9 of each other count as equal.
        /// b must be at least as long as a.
        /// </summary>
        private static bool KeyLess(double[] a, double[] b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] < b[i] - 1e-9) return true;
                if (a[i] > b[i] + 1e-9) return false;
            }
            // Equal keys are not less, so a later candidate never displaces an earlier one that
            // ties with it.
            return false;
        }
        private static bool QuickClear(Ctx c, Tgt t, Asm h)
        {
            // A cheap screen that can only reject. A folded or self-meeting leader fails at once,
            // before any geometry is done.
            if (h.Fold || h.Self) return false;
            var b = c.B;
            var bb = BubAt(c, h.B.X, h.B.Y, t.Id);
            double x0, y0, x1, y1;
            bb.Box(out x0, out y0, out x1, out y1);
            // The bubble's box must lie inside the bounds c.B, with 1e-9 of slack.
            if (x0 < b.X0 - 1e-9 || x1 > b.X1 + 1e-9 || y0 < b.Y0 - 1e-9 || y1 > b.Y1 + 1e-9) return false;
            // The target's own bubbles are skipped by owner. The circle test below has no owner
            // check, so the target's own circles count as well.
            foreach (var o in NearB(c, x0 - c.BGap, y0 - c.BGap, x1 + c.BGap, y1 + c.BGap))
                if (o.Owner != t.Id && G.GapBub(bb, o) < c.BGap) return false;
            foreach (var o in NearC(c, x0 - c.Gap, y0 - c.Gap, x1 + c.Gap, y1 + c.Gap))
                if (c.Gap - G.GapCircle(bb, o.X, o.Y, o.R) > 0) return false;
            // Target-owned segments are ignored unless they are wire lines, which are checked like
            // anyone else's.
            double pad = c.SGap + c.Ch;
            foreach (var o in NearS(c, x0 - pad, y0 - pad, x1 + pad, y1 + pad))
                if ((o.Owner != t.Id || o.Wire) && G.GapSeg(bb, o.A, o.B) < pad) return false;
            // A keep-off polygon rejects the spot when the bubble's centre is inside it or the
            // bubble comes closer than Gap. A NoBubble polygon tests only the centre.
            foreach (var poly in c.KeepOff)
                if (G.PointInPoly(bb.X, bb.Y, poly) || G.GapPoly(bb, poly) < c.Gap) return false;
            if (c.NoBubble != null)
                foreach (var poly in c.NoBubble)
                    if (G.PointInPoly(bb.X, bb.Y, poly)) return false;
            var lead = h.Leader;
            for (int i = 0; i + 1 < lead.Count; i++)
            {
                var p = lead[i]; var q = lead[i + 1];
                double sx0, sy0, sx1, sy1;
                SegBox(p, q, 0, out sx0, out sy0, out sx1, out sy1);
                foreach (var o in NearB(c, sx0 - c.Ch, sy0 - c.Ch, sx1 + c.Ch, sy1 + c.Ch))
                    if (o.Owner != t.Id && G.GapSeg(o, p, q) < c.Ch) return false;
                // The SegMeets flag marks the leader's last piece, i + 2 == Count. Example: with
                // four points, the pieces are i = 0, 1, 2, and only i = 2 is last.
                double padL = 2 * c.Ch + LineEps(c);
                foreach (var o in NearS(c, sx0 - padL, sy0 - padL, sx1 + padL, sy1 + padL))
                    if (o.Owner != t.Id && SegMeets(c, p, q, i + 2 == lead.Count, o, false)) return false;
                foreach (var poly in c.KeepOff)
                    if (G.SegHitsPoly(p, q, poly)) return false;
            }
            return true;
        }
        private static int LeaderCrowns(Ctx c, System.Collections.Generic.List<Pt> pts, Tgt t, out int plants)
        {
            int n = 0, p = 0;
            bool areas = t.Kind == "area" && c.O != null && c.O.OffPlants && c.O.WideCountsAreas;
            // A circle counts once for each leader piece that passes within 0.8 of its radius, so
            // a circle near two pieces counts twice. Example: with radius 10, a piece 7 away
            // counts and one 9 away does not.
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double lx0, ly0, lx1, ly1;
                SegBox(pts[i], pts[i + 1], 0, out lx0, out ly0, out lx1, out ly1);
                foreach (var o in NearC(c, lx0, ly0, lx1, ly1))
                    if (!t.Own.Contains(o.Id) && G.SegDist(o.X, o.Y, pts[i], pts[i + 1]) < o.R * 0.8)
                    { n++; p++; }
                // A line through an area to its mark is trespass, and counted the same, so
                // the search takes a way round where one exists. Not counted into p, for the range.
                if (areas) n += AreasCrossed(c, pts[i], pts[i + 1], t.Id);
            }
            // p holds only the plant hits. n may be larger, because crossed areas are added to it.
            plants = p;
            return n;
        }
        // The landing values other than the set's own: each end of [LandMin, LandMax]
        // and the half-steps between it and the set's own, nearest first. Kept once worked out.
        private static System.Collections.Generic.List<double> LandSteps(Ctx c)
        {
            // Worked out once per context and stored in c.Lands, so later calls return the same
            // list.
            if (c.Lands != null) return c.Lands;
            // lo and hi are widened to take in the set's own landing P, so P always lies within
            // [lo, hi].
            double P = c.Landing, lo = Math.Min(c.LandMin, P), hi = Math.Max(c.LandMax, P);
            var origin = new System.Collections.Generic.List<double>();
            foreach (var v in new[] { lo, (lo + P) / 2, (P + hi) / 2, hi })
                if (Math.Abs(v - P) > 1e-6 && !origin.Exists(delegate (double w) { return Math.Abs(w - v) < 1e-6; })) origin.Add(v);
            // Example: Landing 4, LandMin 2, LandMax 10 give 2, 3, 7, 10, sorted by distance from
            // 4 to 3, 2, 7, 10.
            G.StableSort(origin, delegate (double a, double b) { return Math.Abs(a - P).CompareTo(Math.Abs(b - P)); });
            return c.Lands = origin;
        }

        // ======================================================================== WIDE SEARCH

        // A wide ladder around every anchor.
        internal static Ev WideSearch(Ctx c, Tgt t)
        {
            var uvs = WideLadder(c);
            // A heading and a landing distance each. The near part of the ladder is swept
            // at every landing first, then the far part.
            var steps = new List<KeyValuePair<double[], double>>();
            int clashFreeEnd = -1;
            // A landing of 0 is tried first, ahead of the LandSteps values.
            var lands = new List<double> { 0 };
            lands.AddRange(LandSteps(c));
            // Example: with three landings, WideBeyond 5 and a ladder of 12, the steps are 15 near
            // ones (every landing over entries 0–4) and then 21 far ones. clashFreeEnd is then 15.
            foreach (int[] part in new int[][] { new int[] { 0, c.WideBeyond }, new int[] { c.WideBeyond, uvs.Count } })
            {
                if (part[0] == c.WideBeyond) clashFreeEnd = steps.Count;
                foreach (double land in lands)
                    for (int j = part[0]; j < part[1]; j++) steps.Add(new KeyValuePair<double[], double>(uvs[j], land));
            }
            // The anchor is picked per heading, u[0]. u[1] is the extra distance beyond the
            // anchor's radius, and u[2] is the side passed into Head.
            Func<double[], Anc> ancOf = (u) => Extreme(t, G.UnitAt(u[0]), true);
            Func<double[], Anc, Pt> origin = delegate (double[] u, Anc an)
            {
                Pt dir = G.UnitAt(u[0]); double d = an.R + u[1];
                return new Pt(an.X + dir.X * d, an.Y + dir.Y * d);
            };
            double[] keptU = null; double klan = 0; Anc kan = null; int kbests = int.MaxValue, ktried = 0, keptCrowds = 0;
            // With Avoid Plants on, a spot further out than the crowd reach is only kept
            // aside, the one crossing the fewest plants, to be taken if nothing nearer is.
            bool unders = c.O != null && c.O.OffPlants;
            // crowdR is twice the larger of Cap and Stub. It is compared with u[1], the ladder
            // distance beyond the anchor, not with the landing.
            double crowdR = 2 * Math.Max(c.Cap, c.Stub);
            double[] crowdU = null; double crowdLand = 0; Anc crowdAn = null; int crowdBests = int.MaxValue;
            foreach (var step in steps)
            {
                // The check runs on tries 0, 256, 512 and so on, since ktried advances only after
                // this line.
                if ((ktried & 0xFF) == 0) c.Check();
                // With Avoid Plants off, a spot found in the near part is enough under a range.
                if (c.Range && ktried == clashFreeEnd && keptU != null && !unders) break;
                if (c.O != null && c.O.AreasRangeWins && t.Kind == "area" && c.Range && ktried == clashFreeEnd && keptU != null && keptCrowds == 0) break;
                bool mustCrowd = unders && step.Key[1] > crowdR + 1e-9;
                Anc an = ancOf(step.Key);
                Pt q = origin(step.Key, an);
                Asm asm = Assemble(c, q.X, q.Y, an, new Head { Mode = "bend", Side = (int)step.Key[2], Land = step.Value });
                ktried++;
                // A spot that fails the screen is never scored. It is only reached again in the
                // ranked sweep, if nothing is kept.
                if (!QuickClear(c, t, asm)) continue;
                int pl;
                int scr = LeaderCrowns(c, asm.Leader, t, out pl);
                // The far ones are kept, to be taken up if the sweep never turns up a
                // nearer spot.
                if (mustCrowd)
                {
                    // Only a strictly lower count replaces the far spot already held, so the first
                    // spot with the fewest crossings wins.
                    if (crowdU == null || scr < crowdBests) { crowdU = step.Key; crowdLand = step.Value; crowdAn = an; crowdBests = scr; }
                    continue;
                }
                // A spot crossing nothing ends the search at once. It is evaluated in full only
                // now.
                if (scr == 0)
                {
                    var free = EvalTag(c, t, q.X, q.Y, an, "h", new Head { Mode = "bend", Side = (int)step.Key[2], Land = step.Value }, 0);
                    free.Found = "free"; free.Tried = ktried;
                    return free;
                }
                if (keptU == null || scr < kbests)
                {
                    keptU = step.Key; klan = step.Value; kan = an; kbests = scr; keptCrowds = pl;
                }
            }
            // The far spot is taken only when no near spot passed the screen. keptCrowds is not
            // updated here, but nothing reads it after the sweep.
            if (keptU == null && crowdU != null)
            {
                keptU = crowdU; klan = crowdLand; kan = crowdAn; kbests = crowdBests;
            }

            if (keptU != null)
            {
                Pt K = origin(keptU, kan);
                var ev = EvalTag(c, t, K.X, K.Y, kan, "h", new Head { Mode = "bend", Side = (int)keptU[2], Land = klan }, 0);
                // A far spot kept with no crossings is also reported as "free".
                ev.Found = kbests == 0 ? "free" : "clear";
                ev.Tried = ktried;
                return ev;
            }
            // Reached only when no spot passed QuickClear. Every step is then scored and the
            // lowest clash key wins.
            Ev best = null; double[] bestKey = null; int n = 0;
            foreach (var step in steps)
            {
                // The check runs every 128 steps in this sweep.
                if ((++n & 0x7F) == 0) c.Check();
                Anc an = ancOf(step.Key);
                Pt q = origin(step.Key, an);
                var head = new Head { Mode = "bend", Side = (int)step.Key[2], Land = step.Value };
                if (bestKey != null)
                {
                    // A cheap probe first: only a spot whose rough key beats the best so far
                    // is evaluated in full.
                    var probe = Assemble(c, q.X, q.Y, an, head);
                    // The probe key orders its entries like KeyOf, with a fold or self-meeting
                    // leader each added as a hard hit. Its leader-crowns slot is always 0.
                    var hit = FpHits(c, BubAt(c, probe.B.X, probe.B.Y, t.Id), t, 0);
                    double d = Math.Max(0.0, G.Dist(probe.K.X, probe.K.Y, an.X, an.Y) - an.R);
                    int br = RangeBreaks(c, d, probe.Land, false);
                    var pk = PlantsWin(c)
                        ? new double[] { hit.Bub, hit.Hard + (probe.Fold ? 1 : 0) + (probe.Self ? 1 : 0), hit.Cover, hit.Crowns, 0, br, d }
                        : new double[] { hit.Bub, hit.Hard + (probe.Fold ? 1 : 0) + (probe.Self ? 1 : 0), hit.Cover, br, hit.Crowns, 0, d };
                    // A step is skipped unless its rough key is strictly below the best full key.
                    // The first step is always evaluated in full.
                    if (!KeyLess(pk, bestKey)) continue;
                }
                var ev = EvalTag(c, t, q.X, q.Y, an, "h", head, 0);
                var key = ClashKey(c, ev);
                if (best == null || KeyLess(key, bestKey)) { best = ev; bestKey = key; }
            }
            best.Found = "bad";
            // Tried reports the count from the first sweep only.
            best.Tried = ktried;
            return best;
        }

        // ======================================================================== CAMPAIGN

        internal static void Rescue(Ctx c)
        {
            // moved collects the footprint of each commit. since maps a tag id to moved.Count at
            // the time that tag was last settled.
            var moved = new System.Collections.Generic.List<BoxD>();
            var since = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            // Pad is a wide margin around the target's box, sized by reach, landing, spacing and
            // gaps. Pad2 is a narrower margin around the tag's own footprint.
            double Pad = 3 * Math.Max(c.Cap, c.Stub) + Math.Max(c.LandMax, c.Landing) + 2 * c.D + c.BGap + c.SGap + c.Ch + c.Gap;
            double Pad2 = c.D + c.BGap + c.SGap + c.Ch + c.Gap;
            // Returns true when no footprint added since index s meets either widened box. Nothing
            // has then changed nearby, and a new search would give the same result.
            Func<TTag, int, bool> staleTag = (tg, s) =>
            {
                var mb = tg.Target.BBox; var fb = Foot(c, tg);
                for (int i = s; i < moved.Count; i++)
                    if (Meets(moved[i], mb, Pad) || Meets(moved[i], fb, Pad2)) return false;
                return true;
            };
            // At most three passes, and the loop stops after a pass that commits nothing.
            for (int pass = 0; pass < 3; pass++)
            {
                int m = 0;
                var order = new System.Collections.Generic.List<KeyValuePair<TTag, Chk>>();
                foreach (var tg in c.Tags)
                {
                    // Kept tags, unevaluated ones and stacked ones are never reworked.
                    if (tg.Kept || tg.Ev == null || tg.Stack != null) continue;
                    var k = Recheck(c, tg.Ev, 0);
                    if (!k.Clear || k.L.Crowns > 0) order.Add(new KeyValuePair<TTag, Chk>(tg, k));
                }
                // Tags that are not clear sort before clear ones. Within each group, more leader
                // crowns come first.
                G.StableSort(order, delegate (KeyValuePair<TTag, Chk> p, KeyValuePair<TTag, Chk> q)
                {
                    int f = (p.Value.Clear ? 1 : 0) - (q.Value.Clear ? 1 : 0);
                    return f != 0 ? f : q.Value.L.Crowns - p.Value.L.Crowns;
                });
                foreach (var pr in order)
                {
                    c.Check();
                    // Checked again, because moves earlier in this pass can have freed the tag.
                    var tg = pr.Key; var now = Recheck(c, tg.Ev, 0);
                    if (now.Clear && now.L.Crowns == 0) continue;
                    int got;
                    // A stale tag is taken out and put back without a search.
                    if (since.TryGetValue(tg.Id, out got) && staleTag(tg, got))
                    { PutBack(c, TakeOut(c, new System.Collections.Generic.HashSet<string> { tg.Id })); continue; }
                    // The current key is taken before TakeOut, while the tag's own geometry is
                    // still in place.
                    var curKey = KeyOf(PlantsWin(c), now.F, now.L, now.Rng, tg.Ev.Vis);
                    var old = TakeOut(c, new System.Collections.Generic.HashSet<string> { tg.Id });
                    // The target's wire lines are added as target-owned wire segments for the
                    // search. They are removed again at 268 when the new spot is rejected.
                    if (tg.Target.Wire != null)
                        foreach (var wl in tg.Target.Wire) AddLine(c, wl, tg.Id, true);
                    var wide = WideSearch(c, tg.Target);
                    // With Avoid Plants on, a spot that fits outright and crosses fewer plants
                    // is taken even where the key reads it as worse.
                    bool take = wide.Clear ? (!now.Clear || wide.L.Crowns < now.L.Crowns) : (!now.Clear && KeyLess(ClashKey(c, wide), curKey));
                    if (!take && c.O != null && c.O.OffPlants && Fits(wide) && wide.L.Crowns < now.L.Crowns) take = true;
                    // A label held back from a bent leader does not give one up. A search that
                    // fits no other way can still return a spot that only works bent, and that
                    // spot must not be taken, for the same reason as an existing one.
                    if (NeverBend(c))
                    {
                        if (wide.Bent) take = false;
                        else if (tg.Ev.Bent) take = true;
                    }
                    if (take)
                    {
                        var witness = Commit(c, wide, "wide ladder"
                            + (wide.Found == "bad" ? (Fits(wide) ? RangeWords : ", nothing clear") : wide.Found == "clear" ? ", crosses a plant: no clear spot without" : "")
                            + (wide.Found != "bad" && wide.Rng > 0 ? RangeWords : ""));
                        witness.Forced = wide.Found == "clear";
                        // Both the old and the new footprint are recorded, so tags near either
                        // place are searched again later.
                        m++; moved.Add(Foot(c, tg)); moved.Add(Foot(c, witness));
                        since[witness.Id] = moved.Count;
                    }
                    else
                    {
                        c.Segs.RemoveWhere(s => s.Owner == tg.Id && s.Wire);
                        PutBack(c, old);
                        if (now.Clear)
                        {
                            tg.Forced = true;
                            // Each phrase is appended to How only if it is not already there, so
                            // repeated passes do not stack it.
                            if (tg.How.IndexOf("no clear spot without", StringComparison.Ordinal) < 0) tg.How += ", crosses a plant: no clear spot without";
                        }
                        else if (Fits(now))
                        { if (tg.How.IndexOf(RangeWords, StringComparison.Ordinal) < 0) tg.How += RangeWords; }
                        else if (tg.How.IndexOf("nothing clear", StringComparison.Ordinal) < 0) tg.How += ", nothing clear";
                        // Marks the tag as settled at this point, for staleTag in later passes.
                        since[tg.Id] = moved.Count;
                    }
                }
                if (m == 0) break;
            }
        }
        internal static BoxD Foot(Ctx c, TTag t)
        {
            // The bubble's box is widened to cover every leader point.
            double x0, y0, x1, y1; BubAt(c, t.X, t.Y, t.Id).Box(out x0, out y0, out x1, out y1);
            foreach (var p in t.Leader) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
            return new BoxD(x0, y0, x1, y1);
        }
        internal static bool Meets(BoxD a, BoxD b, double e)
        {
            // Boxes that only touch, or lie up to e apart, still meet. Example: X1 = 10 and X0 =
            // 12 meet on x with e = 2.
            return a.X0 <= b.X1 + e && b.X0 <= a.X1 + e && a.Y0 <= b.Y1 + e && b.Y0 <= a.Y1 + e;
        }

        // ======================================================================== STACKING

        private static bool SlotFree(Ctx c, Pt K, int s, double land, Func<double, double, bool> inAny)
        {
            double HW = c.HW;
            // s gives the side. The bubble centre X lies land + HW out from K, and the leader ends
            // at H, land out. Example: K.X 100, s 1, land 4, HW 3 give X 107 and H 104.
            var X = new Pt(K.X + s * (land + HW), K.Y);
            var H = new Pt(X.X - s * HW, K.Y);
            var b = c.B;
            // No owner is passed, and no owner is tested below, so every bubble, circle and
            // segment counts against the slot.
            var bb = BubAt(c, X.X, X.Y, null);
            double x0, y0, x1, y1; bb.Box(out x0, out y0, out x1, out y1);
            if (x0 < b.X0 || x1 > b.X1 || y0 < b.Y0 || y1 > b.Y1 || inAny(bb.X, bb.Y)) return false;
            foreach (var o in NearC(c, x0 - c.Gap, y0 - c.Gap, x1 + c.Gap, y1 + c.Gap))
                if (G.GapCircle(bb, o.X, o.Y, o.R) < c.Gap) return false;
            foreach (var o in NearB(c, x0 - c.BGap, y0 - c.BGap, x1 + c.BGap, y1 + c.BGap))
                if (G.GapBub(bb, o) < c.BGap) return false;
            double pad = c.SGap + c.Ch;
            foreach (var o in NearS(c, x0 - pad, y0 - pad, x1 + pad, y1 + pad))
                if (G.GapSeg(bb, o.A, o.B) < pad) return false;
            double lx0, ly0, lx1, ly1; SegBox(K, H, c.Ch, out lx0, out ly0, out lx1, out ly1);
            // The stub from K to H must not cross any segment or come within Ch of any bubble.
            foreach (var o in NearS(c, lx0, ly0, lx1, ly1))
                if (G.SegsCross(K, H, o.A, o.B)) return false;
            foreach (var o in NearB(c, lx0, ly0, lx1, ly1))
                if (G.GapSeg(o, K, H) < c.Ch) return false;
            foreach (var poly in c.KeepOff)
                if (G.PointInPoly(bb.X, bb.Y, poly) || G.GapPoly(bb, poly) < c.Gap || G.SegHitsPoly(K, H, poly)) return false;
            return true;
        }

        // Where each of one side's labels sits, east and west alike: nearest its own
        // anchor, beside the united rectangle's margin. With fewer free spots than
        // labels, no label on that side gets one.
        private static System.Collections.Generic.List<Slot> StackSide(Ctx c, BoxD mb,
            System.Collections.Generic.List<TTag> tags, int s, Func<double, double, bool> inAny)
        {
            double Dd = c.D;
            double GAP = Math.Max(0.3 * Dd, c.BGap);
            // P is the pitch between stacked bubbles. HALF spaces the two rows alternately, and Lt
            // is the second row's landing, one diameter and a gap past Landing.
            double P = Dd + GAP, HALF = P / 2, Lr = c.Landing, Lt = Lr + Dd + GAP;
            double mx = s > 0 ? mb.X1 + GAP : mb.X0 - GAP;
            double cy = (mb.Y0 + mb.Y1) / 2;
            var T = new System.Collections.Generic.List<TTag>(tags);
            // Labels are ordered by their first anchor's y, so the assignment below keeps them in
            // that order.
            G.StableSort(T, delegate (TTag p, TTag q) { return p.Target.Anchors[0].Y.CompareTo(q.Target.Anchors[0].Y); });
            var slots = new System.Collections.Generic.List<Slot>();
            if (T.Count == 0) return slots;
            // The second row lands one diameter and a gap further out, and is only used
            // while that stays within the longest landing.
            bool reach = Lt <= c.LandMax + 1e-9;
            // Example: with a height of 40, D 10 and BGap 2, GAP is 3, P is 13 and HALF is 6.5.
            // The ceiling of 20/6.5 is 4, so with three labels N is 4 + 6 + 4 = 14, giving 29
            // candidate positions.
            int n = T.Count, N = (int)Math.Ceiling((mb.Y1 - mb.Y0) / 2 / HALF) + 2 * n + 4;
            var free = new System.Collections.Generic.List<FreeSlot>();
            for (int kk = -N; kk <= N; kk++)
            {
                // Even kk gives row 0 and odd kk gives row 1. The double modulo keeps negative kk
                // non-negative.
                int row = ((kk % 2) + 2) % 2;
                if (row == 1 && !reach) continue;
                var K = new Pt(mx, cy + kk * HALF);
                double lan = row == 1 ? Lt : Lr;
                if (SlotFree(c, K, s, lan, inAny))
                    free.Add(new FreeSlot { Y = K.Y, Row = row, Land = lan });
            }
            // All or nothing: with too few free slots, every label on this side is marked without
            // one.
            if (free.Count < n)
            {
                foreach (var tg in T) slots.Add(new Slot { Tg = tg, Has = false, S = s });
                return slots;
            }
            int M = free.Count;
            // The cost is the squared vertical offset, plus P squared for a second-row slot.
            Func<int, int, double> cost = delegate (int i, int j) { double dy = free[j].Y - T[i].Target.Anchors[0].Y; return dy * dy + (free[j].Row == 1 ? P * P : 0); };
            // tot[i, j] is the least cost of placing the first i + 1 labels with label i in slot
            // j, using slots that rise with i. from records the slot chosen for label i - 1.
            var tot = new double[n, M]; var from = new int[n, M];
            for (int i = 0; i < n; i++) for (int j = 0; j < M; j++) { tot[i, j] = 1e18; from[i, j] = -1; }
            for (int i = 0; i < n; i++)
            {
                double best = 1e18; int bj = -1;
                // j runs from i to M - (n - i), so earlier labels have lower slots and later
                // labels still have room.
                for (int j = i; j <= M - (n - i); j++)
                {
                    if (i == 0) tot[0, j] = cost(0, j);
                    else
                    {
                        // best is a running minimum of tot[i-1, j'] over every j' below j, updated
                        // as j grows.
                        if (tot[i - 1, j - 1] < best) { best = tot[i - 1, j - 1]; bj = j - 1; }
                        if (best < 1e18) { tot[i, j] = best + cost(i, j); from[i, j] = bj; }
                    }
                }
            }
            int end = -1; double bestc = 1e18;
            for (int j = n - 1; j < M; j++) if (tot[n - 1, j] < bestc) { bestc = tot[n - 1, j]; end = j; }
            var used = new FreeSlot[n];
            // Walks back from the cheapest end through from, giving label i its slot.
            for (int i = n - 1; i >= 0; i--) { used[i] = free[end]; end = from[i, end]; }
            var pin = T.ConvertAll(delegate (TTag tg) { return new Pt(tg.Target.Anchors[0].X, tg.Target.Anchors[0].Y); });
            bool changed = true;
            // Any pair whose straight lines from anchor to margin cross swap slots. This can break
            // the y order, and it runs for at most 60 passes.
            for (int pass = 0; changed && pass < 60; pass++)
            {
                changed = false;
                for (int i = 0; i < T.Count; i++)
                    for (int j = i + 1; j < T.Count; j++)
                    {
                        if (G.SegsCross(pin[i], new Pt(mx, used[i].Y), pin[j], new Pt(mx, used[j].Y)))
                        { var tmp = used[i]; used[i] = used[j]; used[j] = tmp; changed = true; }
                    }
            }
            for (int i = 0; i < T.Count; i++)
                slots.Add(new Slot { Tg = T[i], K = new Pt(mx, used[i].Y), Has = true, S = s, Land = used[i].Land, Row = used[i].Row });
            return slots;
        }
    }
}
