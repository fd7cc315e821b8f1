using System;
using System.Collections.Generic;
using System.Linq;

// Row combing.
namespace LandscapeSuite.Annotation.Tidy {
    internal static partial class TE {
        // Combs every row group of at least two balloons and notes the outcome of each group in
        // RowCombNote. Returns how many groups were combed.
        internal static int CombRows(Ctx c, List<TTag> tags, bool first = true) {
            // On a later pass the earlier notes are kept and the new ones follow the separator, so
            // one note covers both passes.
            if (first) RowCombNote = ""; else RowCombNote += " || LAST: ";
            if (c.RowMap == null || c.RowMap.Count == 0) return 0;
            int combed = 0;
            foreach (var gi in RowGroups(c, tags)) {
                c.Check();
                if (gi.Count < 2) continue;
                string rn;
                bool mend;
                if (CombGroup(c, tags, gi, -1, out rn, out mend)) { combed++; RowCombNote += rn + (mend ? " COMBED+MENDED; " : " COMBED; "); }
                else RowCombNote += rn + (rn.EndsWith("none", StringComparison.Ordinal) ? "; " : " kept as was; ");
            }
            return combed;
        }
        // Tries to comb one row group: every arrangement gets built first (in parallel across the
        // cores), each can have its own stagger, and the best one is kept if it is no worse than the
        // untidied row.
        static bool CombGroup(Ctx c, List<TTag> tags, List<int> g, int must, out string rn, out bool mended) {
            mended = false;
            var row = RowOf(c, tags[g[0]]);
            double rdx = -row.Uy, rdy = row.Ux;
            // A row direction within about 14 degrees of an axis snaps onto that axis, so nearly
            // square rows comb as if square.
            if (Math.Abs(rdx) <= 0.242) { rdx = 0; rdy = rdy < 0 ? -1 : 1; }
            else if (Math.Abs(rdy) <= 0.242) { rdy = 0; rdx = rdx < 0 ? -1 : 1; }
            // After snapping, a zero x part means the combing direction is vertical and the
            // stagger patterns below are used.
            bool across = rdx == 0;
            int n = g.Count;
            var ord = new List<int>(g);
            // Members are sorted by where their anchors fall along the row, so pattern index m
            // follows the drawing order; the stable sort keeps ties in group order.
            G.StableSort(ord, (p, q) => (tags[p].Anchor.X * row.Ux + tags[p].Anchor.Y * row.Uy).CompareTo(tags[q].Anchor.X * row.Ux + tags[q].Anchor.Y * row.Uy));
            int lookNow = 0, areasNow = 0, amberNow = 0, neatNow = 0;
            double lenNow = 0;
            int[] sideNow = new int[n];
            for (int t = 0; t < n; t++) {
                var tg = tags[ord[t]];
                lookNow += LookOf(c, tg); if (Straight(tg, rdx, rdy)) neatNow++;
                areasNow += AreasOf(c, tg); if (PastTo(c, tg)) amberNow++;
                lenNow += G.PolyLen(tg.Leader);
                // The side a balloon now sits on is the sign of its offset, taken along the
                // combing direction; an offset of exactly zero counts as side 1.
                sideNow[t] = ((tg.X - tg.Anchor.X) * rdx + (tg.Y + c.Dy - tg.Anchor.Y) * rdy) >= 0 ? 1 : -1;
            }
            // every arrangement to build, named before the parallel work so it can run across the cores
            var perAll = new List<int[]>();
            Func<Func<int, int>, int[]> pat = f => { var r = new int[n]; for (int m = 0; m < n; m++) r[m] = f(m); return r; };
            perAll.Add(pat(m => 1)); perAll.Add(pat(m => -1));
            // First half on side 1, rest on side -1; with an odd count the middle member goes with
            // the first half, e.g. n=5 gives 1,1,1,-1,-1.
            perAll.Add(pat(m => m < (n + 1) / 2 ? 1 : -1));
            perAll.Add(pat(m => m < (n + 1) / 2 ? -1 : 1));
            perAll.Add(pat(m => m % 2 == 0 ? 1 : -1));
            perAll.Add(pat(m => m % 2 == 0 ? -1 : 1));
            // The current sides are kept as one candidate, so the untidied layout can still win.
            perAll.Add(sideNow);
            var staggers = new List<int[]>();
            if (across) {
                int first = (row.Ux * 1.0 >= 0) ? -1 : 1;
                staggers.Add(pat(m => 1)); staggers.Add(pat(m => -1));
                // With n=5, n/2 is 2, so two members take the first offset and three take the
                // other.
                staggers.Add(pat(m => m < n / 2 ? first : -first));
            } else staggers.Add(null);
            CombTry bestNow = null;
            int tried = 0;
            // Every way of sitting the group on the line is built first, each in its own copy,
            // a set of them at once (in parallel across the cores when there are enough), then the
            // best is picked.
            var ways = new List<KeyValuePair<int[], int[]>>();
            foreach (var perI in perAll)
                foreach (var stagI in staggers)
                    ways.Add(new KeyValuePair<int[], int[]>(perI, stagI));
            var laidWays = new CombTry[ways.Count];
            // Each way is laid into its own slot, so the parallel work writes to no shared
            // element; a null slot means no layout was found.
            ParFor(c, ways.Count, w => laidWays[w] = LayComb(c, tags, ord, ways[w].Key, ways[w].Value, rdx, rdy, row.Ux, row.Uy));
            // Shared scratch state is reset after the parallel work and before the sequential
            // scoring.
            _stackCross = 0; _inSquare = false;
            _boxFor = null;
            for (int w = 0; w < ways.Count; w++) {
                var ct = laidWays[w];
                if (ct == null) continue;
                // When a member index is forced, a way is dropped if that member runs along the
                // row, slants too far, or adds more than one amber.
                if (must >= 0 && (AlongRow(c, ct.Trial[must]) || SlantFar(c, ct.Trial[must]) || ct.Amber > amberNow + 1)) continue;
                tried++;
                if (bestNow == null || CombBetter(ct, bestNow)) bestNow = ct;
            }
            rn = "row " + SrcId(tags[g[0]]) + " (" + n + ")";
            if (bestNow == null) { rn += ": none"; return false; }
            var near = NearOf(c, tags, bestNow.Trial, ord);
            int rNow, pNow, rBest, pBest;
            RedPairs(c, tags, near, out rNow, out pNow);
            RedPairs(c, bestNow.Trial, near, out rBest, out pBest);
            rn = "row " + SrcId(tags[g[0]]) + " (" + n + ", " + tried + " ways): red " + rNow + "->" + rBest + " pairs " + pNow + "->" + pBest + " look " + lookNow + "->" + bestNow.Look + " areas " + areasNow + "->" + bestNow.Areas + " amber " + amberNow + "->" + bestNow.Amber;
            // A way is kept only if red, pairs and areas are no worse and lanes hold, and it also
            // improves something: fewer red, fewer pairs, a better look, or the same look with
            // more straight leaders and no extra amber.
            bool better = rBest <= rNow && pBest <= pNow && bestNow.Areas <= areasNow && LanesKept(c, tags, bestNow.Trial) &&
                          (rBest < rNow || pBest < pNow || bestNow.Look < lookNow || (bestNow.Look == lookNow && bestNow.Neat > neatNow && !(bestNow.Amber > amberNow)));
            // The best way still runs too close; tidy what is left, then look again. The tidied copy
            // is used only if it is better than the untidied row.
            if (!better && bestNow.Areas <= areasNow && bestNow.Look < lookNow && c.O != null && c.O.CombRepair && c.O.Repair > 0) {
                // A cap, when set, limits how many mends run in all; each try uses one up whether
                // or not it is kept.
                if (!_mendCap || _mendsLeft > 0) {
                    if (_mendCap) _mendsLeft--;
                    var fix = new List<TTag>(bestNow.Trial);
                    Repair(c, fix, c.O.Repair, 0);
                    if (c.O.Uncross) Uncross(c, fix);
                    int lo = 0, ar = 0, amberNow0 = 0;
                    foreach (int m in ord) { lo += LookOf(c, fix[m]); ar += AreasOf(c, fix[m]); }
                    int amberHat0 = 0;
                    // Amber is counted over every tag, not just this group, since mending can move
                    // balloons outside the row.
                    for (int i = 0; i < tags.Count; i++) { if (PastTo(c, fix[i])) amberNow0++; if (PastTo(c, tags[i])) amberHat0++; }
                    int rFix = RedCount(c, fix), rHat = RedCount(c, tags);
                    rn += " | mended: red " + rHat + "->" + rFix + " look " + lo;
                    if (rFix <= rHat && lo < lookNow && ar <= areasNow && LanesKept(c, tags, fix)
                        && (must < 0 || (!AlongRow(c, fix[must]) && !SlantFar(c, fix[must]) && amberNow0 <= amberHat0 + 1))) {
                        // A mend may have moved any tag, so the whole list is replaced, not only
                        // the group members.
                        for (int i = 0; i < tags.Count; i++) tags[i] = fix[i];
                        mended = true;
                        return true;
                    }
                }
            }
            if (!better) return false;
            foreach (int m in ord) tags[m] = bestNow.Trial[m];
            return true;
        }
        // Which of two ways to comb a row group reads better: less red first, then fewer bad pairs,
        // then fewer areas, less distracting, less straying past the band, neater, shorter in all.
        static bool CombBetter(CombTry a, CombTry b) {
            if (a.Red != b.Red) return a.Red < b.Red;
            if (a.Pairs != b.Pairs) return a.Pairs < b.Pairs;
            if (a.Areas != b.Areas) return a.Areas < b.Areas;
            if (a.Look != b.Look) return a.Look < b.Look;
            if (a.Amber != b.Amber) return a.Amber < b.Amber;
            if (a.Neat != b.Neat) return a.Neat > b.Neat;
            // Length breaks the final tie only when it is shorter by more than 1e-9, so a rounding
            // difference never flips the order.
            return a.Len < b.Len - 1e-9;
        }
    }
}
