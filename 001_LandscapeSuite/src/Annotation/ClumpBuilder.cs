/*
 * Groups nearby instances of the same item into chains ("clumps") so that each chain can be
 * annotated once. Build buckets the blocks by Mark and derives a per-item link distance from the
 * median symbol size. It links close pairs that no other item's symbol sits between, splits the
 * links into connected components, and orders each component into a short open chain with
 * ShortestChain. ThreadGroup then cuts that chain at unusable links and wherever it grows too
 * wide. ResolveCrossings bans one link of each crossing pair of chains and re-threads that chain,
 * using the static _banned set that Build resets on every call.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Annotation
{
    /// <summary>A run of instances of one item, kept in chain order.</summary>
    public class Clump
    {
        /// <summary>
        /// Item identity copied from the first instance of the run. Build sorts the final runs by
        /// this value.
        /// </summary>
        public string Pid;
        public string Run;
        public string Bed;
        /// <summary>
        /// Neighbours in this list are the links of the chain. Edges, Len and the crossing checks
        /// all read consecutive pairs from it.
        /// </summary>
        public readonly List<BlockInfo> Members = new List<BlockInfo>();   // in chain order
        public List<BlockInfo> Edge;

        /// <summary>
        /// Copied from the first instance's Vk, with null turned into an empty string.
        /// </summary>
        public string Vk = "";

        /// <summary>
        /// The bounds come from the instance insertion points only, not from symbol sizes. With no
        /// members, MinX stays at double.MaxValue and MaxX at double.MinValue.
        /// </summary>
        public void ComputeBounds()
        {
            MinX = MinY = double.MaxValue;
            MaxX = MaxY = double.MinValue;
            foreach (var m in Members) {
                if (m.P.X < MinX) MinX = m.P.X;
                if (m.P.Y < MinY) MinY = m.P.Y;
                if (m.P.X > MaxX) MaxX = m.P.X;
                if (m.P.Y > MaxY) MaxY = m.P.Y;
            }
        }

        /// <summary>
        /// These fields are valid only after ComputeBounds; Extent refreshes them itself.
        /// </summary>
        public double MinX, MinY, MaxX, MaxY;

        /// <summary>
        /// Builds a new list on every read, one index pair per chain link. Three members give [0,1]
        /// and [1,2].
        /// </summary>
        public List<int[]> Edges {
            get { var e = new List<int[]>(); for (int i = 0; i + 1 < Members.Count; i++) e.Add(new[] { i, i + 1 }); return e; }
        }

        /// <summary>
        /// Diagonal of the members' bounding box, for example 0 for a single member, or 5 for
        /// points (0,0) and (3,4).
        /// </summary>
        public double Extent() { ComputeBounds(); if (Members.Count == 0) return 0; var dx = MaxX-MinX; var dy = MaxY-MinY; return Math.Sqrt(dx*dx+dy*dy); }
    }

    public static class ClumpBuilder
    {
        // The links that were taken out to resolve crossings; threading no longer offers them.
        static HashSet<string> _banned;

        /// <summary>
        /// Typical symbol size of an instance: the mean of width and height of the hull's bounding
        /// box, or of Rect when there is no usable hull. A hull spanning 4 by 2 gives 3. A missing
        /// block, missing geometry or any exception gives 0, which the caller treats as "no size
        /// known".
        /// </summary>
        static double SpreadOf(BlockInfo b) {
            try {
                if (b == null) return 0;

                if (b.Hull != null && b.Hull.Length >= 3) {
                    double nx = double.MaxValue, ny = double.MaxValue, xx = double.MinValue, xy = double.MinValue;
                    foreach (var p in b.Hull) { if (p.X < nx) nx = p.X; if (p.X > xx) xx = p.X; if (p.Y < ny) ny = p.Y; if (p.Y > xy) xy = p.Y; }
                    return ((xx - nx) + (xy - ny)) * 0.5;
                }
                if (b.Rect != null && b.Rect.Length >= 4)
                    return ((b.Rect[2] - b.Rect[0]) + (b.Rect[3] - b.Rect[1])) * 0.5;
            } catch { }
            return 0;
        }

        /// <summary>
        /// Returns only runs with at least minCount members, sorted by Pid and then by the Owner of
        /// the first member. Any null block list, empty block list or non-positive distance returns
        /// an empty list before _banned is reset.
        /// </summary>
        public static List<Clump> Build(List<BlockInfo> blocks, List<BlockInfo> obstacles,
                                        double distDu, int minCount, double maxExtentDu)
        {
            var runs = new List<Clump>();
            if (blocks == null || blocks.Count == 0 || distDu <= 0) return runs;
            // The ban set starts empty for each build. It is shared with ShortestChain, CutInvalid
            // and ResolveCrossings, which all assume it is non-null.
            _banned = new HashSet<string>(StringComparer.Ordinal);

            var byPid = new Dictionary<string, List<BlockInfo>>(StringComparer.Ordinal);
            foreach (var b in blocks) {
                if (b == null || b.Pid == null) continue;
                // Buckets are keyed by Mark, and every later per-item lookup (distByPid,
                // re-threading) uses the same key.
                List<BlockInfo> l; if (!byPid.TryGetValue(b.Mark, out l)) { l = new List<BlockInfo>(); byPid[b.Mark] = l; }
                l.Add(b);
            }
            AnnoLog.Line("clumping: items=" + byPid.Count + " distance=" + distDu.ToString("0.###") + " min=" + minCount + " splitOver=" + maxExtentDu.ToString("0.#"));

            int shown = 0;
            var allRuns = new List<Clump>();
            var distByPid = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var kv in byPid) {
                var group = kv.Value;
                if (group.Count < 2) { AnnoLog.Line("  item " + kv.Key + ": only " + group.Count + " instance(s) — nothing to group"); continue; }
                // Sorting by Owner fixes the index order, so the pair scan, the components and the
                // greedy start are the same on every run.
                group.Sort((a, b) => string.CompareOrdinal(a.Owner, b.Owner));

                // How close two instances must be to be clumped, as a multiple of the median
                // symbol size of the item; the configured distance is the fallback.
                double pairLimit = distDu;
                // A ratio of 0 or less skips the size-based limit and keeps distDu.
                double ratio = AnnoSettings.Num("anno.ClumpSpreadRatio", 1.5, 0, 20);
                if (ratio > 0) {
                    var spreads = new List<double>();
                    foreach (var b in group) { double s = SpreadOf(b); if (s > 1e-9) spreads.Add(s); }
                    if (spreads.Count > 0) {
                        spreads.Sort();
                        // For an even count this takes the upper of the two middle values: with
                        // sizes 1, 2, 3, 4 the median is 3.
                        double med = spreads[spreads.Count / 2];
                        double adapt = med * ratio;
                        // Bounded by the configured distance.
                        double floor = distDu * 0.05, ceil = distDu * 20;
                        // Clamped to between 5% and 20 times the configured distance. With distDu
                        // 10, a median of 2 and ratio 1.5 give 3, which lies inside 0.5..200 and
                        // is kept.
                        if (adapt < floor) adapt = floor;
                        if (adapt > ceil) adapt = ceil;
                        pairLimit = adapt;
                        AnnoLog.Line("  item " + kv.Key + ": spread " + med.ToString("0.##") + " × ratio " + ratio.ToString("0.##")
                            + " → within " + pairLimit.ToString("0.##") + " (fixed fallback was " + distDu.ToString("0.##") + ")");
                    }
                }

                // Which pairs are close enough — and of those, which have nothing in the way.
                var ok = new bool[group.Count, group.Count];
                // The comparison uses squared lengths, so the square root is taken only for pairs
                // that are logged.
                double d2 = pairLimit * pairLimit;
                int far = 0, blocked = 0; double nearMiss = double.MaxValue; string missA = null, missB = null;
                for (int i = 0; i < group.Count; i++)
                    for (int j = i + 1; j < group.Count; j++) {
                        double dx = group[i].P.X - group[j].P.X, dy = group[i].P.Y - group[j].P.Y;
                        // Tracks the closest pair that missed the limit so the log shows how far
                        // off the limit was.
                        if (dx*dx + dy*dy > d2) { far++;
                            double d = Math.Sqrt(dx*dx+dy*dy); if (d < nearMiss) { nearMiss = d; missA = group[i].Owner; missB = group[j].Owner; }
                            continue; }
                        string why;
                        if (Blocked(group[i], group[j], obstacles, out why)) {
                            blocked++;
                            if (shown++ < 25) AnnoLog.Line("    cannot link @" + group[i].Owner + " (" + group[i].P.X.ToString("0.#") + "," + group[i].P.Y.ToString("0.#")
                                + ") ↔ @" + group[j].Owner + " (" + group[j].P.X.ToString("0.#") + "," + group[j].P.Y.ToString("0.#")
                                + ") " + Math.Sqrt(dx*dx+dy*dy).ToString("0.##") + " apart — " + why);
                            continue;
                        }
                        // The matrix is filled symmetrically, but only the upper half is read by
                        // the union loop below.
                        ok[j, i] = ok[i, j] = true;
                    }
                AnnoLog.Line("  item " + kv.Key + ": " + group.Count + " instance(s), " + far + " pair(s) too far, " + blocked + " blocked"
                    + (missA != null ? " · closest miss @" + missA + " ↔ @" + missB + " at " + nearMiss.ToString("0.##") + " (limit " + pairLimit.ToString("0.##") + ")" : ""));

                // Compatible neighbours form a chain — group = connected components.
                var uf = new int[group.Count];
                // Union-find: each index starts as its own root. Connected components then become
                // the candidate chains, so instances reachable only through other instances still
                // share a chain.
                for (int i = 0; i < uf.Length; i++) uf[i] = i;
                for (int i = 0; i < group.Count; i++)
                    for (int j = i + 1; j < group.Count; j++)
                        if (ok[i, j]) Union(uf, i, j);

                // Gather each component into its own group BEFORE threading.
                var comps = new Dictionary<int, List<int>>();
                // Every index, including isolated ones, is assigned to the list of its root.
                for (int i = 0; i < group.Count; i++) {
                    int r = Find(uf, i); List<int> l;
                    if (!comps.TryGetValue(r, out l)) { l = new List<int>(); comps[r] = l; }
                    l.Add(i);
                }

                // Thread each as its own line.
                foreach (var comp in comps.Values) {
                    // Components of one instance are dropped here and end up tagged on their own.
                    if (comp.Count < 2) continue;                  // a single instance carries nothing
                    var pts = new List<BlockInfo>();
                    foreach (int i in comp) pts.Add(group[i]);
                    foreach (var r in ThreadGroup(pts, kv.Key, pairLimit, maxExtentDu, obstacles)) allRuns.Add(r);
                }
                // Remembered so that re-threading after a crossing uses the same limit as the
                // first threading.
                distByPid[kv.Key] = pairLimit;
            }

            // Crossings are resolved before the minCount filter, but FindCrossing already ignores
            // runs below minCount.
            ResolveCrossings(allRuns, minCount, distDu, distByPid, maxExtentDu, obstacles);

            foreach (var run in allRuns) {
                // Runs below the minimum are left out of the result, so their instances are
                // annotated one by one.
                if (run.Members.Count < minCount) {
                    if (run.Members.Count > 1) AnnoLog.Line("    " + run.Members.Count + " left together but minimum is " + minCount + " — tagged individually");
                    continue;
                }
                run.ComputeBounds();
                var names = new System.Text.StringBuilder();
                foreach (var m in run.Members) { if (names.Length > 0) names.Append(' '); names.Append('@').Append(m.Owner); }
                AnnoLog.Line("    CLUMP ×" + run.Members.Count + " extent=" + run.Extent().ToString("0.#") + " → " + names);
                runs.Add(run);
            }
            // Every kept run has at least one member unless minCount is 0 or less, since
            // ThreadGroup never emits empty pieces.
            runs.Sort((a, b) => {
                int c = string.CompareOrdinal(a.Pid, b.Pid);
                return c != 0 ? c : string.CompareOrdinal(a.Members[0].Owner, b.Members[0].Owner);
            });
            return runs;
        }

        // ------- the line itself -------

        // Orders the instances into the shortest open chain. Banned links stay possible but
        // carry a heavy penalty. Small groups are solved exactly, larger ones greedily; both
        // are then improved by 2-opt.
        public static List<BlockInfo> ShortestChain(List<BlockInfo> pts)
        {
            // The cost matrix holds plain distances plus a 1e6 penalty on banned links. A banned
            // link is therefore chosen only when every alternative is worse by that much.
            int n = pts.Count;
            // With one or two instances every order is equally short, so a copy is returned as is.
            if (n <= 2) return new List<BlockInfo>(pts);
            var d = new double[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) {
                    double dx = pts[i].P.X - pts[j].P.X, dy = pts[i].P.Y - pts[j].P.Y;
                    d[i, j] = Math.Sqrt(dx*dx + dy*dy);
                    // LinkKey ignores direction, so the penalty lands on both d[i,j] and d[j,i]
                    // and the matrix stays symmetric.
                    if (i != j && _banned != null && _banned.Contains(LinkKey(pts[i], pts[j]))) d[i, j] += 1e6;
                }
            // The exact search needs 2^n by n tables: 2048 by 11 at the cutoff, and the table size
            // doubles with each extra instance.
            int[] order = n <= 11 ? ExactPath(d, n) : NearestNeighbour(pts, d, n);
            TwoOpt(order, d);
            var chain = new List<BlockInfo>(n);
            foreach (int i in order) chain.Add(pts[i]);
            return chain;
        }

        /// <summary>
        /// Dynamic programming over subsets: c[m,j] is the cheapest path that visits exactly the
        /// set m and ends at j, and p[m,j] is the point visited just before j. The path may start
        /// anywhere, because every single-point set begins at cost 0.
        /// </summary>
        static int[] ExactPath(double[,] d, int n)
        {
            // Bit j of a mask marks point j as visited; full-1 is the set of all points.
            int full = 1 << n;
            var c = new double[full, n];
            var p = new int[full, n];
            for (int m = 0; m < full; m++) for (int j = 0; j < n; j++) { c[m, j] = double.MaxValue; p[m, j] = -1; }

            // A path that has visited only j costs nothing, which leaves the start point open.
            for (int j = 0; j < n; j++) c[1 << j, j] = 0;
            for (int m = 1; m < full; m++)
                for (int j = 0; j < n; j++) {
                    // Skips states that do not contain j or that have never been reached.
                    if ((m & (1 << j)) == 0 || c[m, j] == double.MaxValue) continue;
                    for (int k = 0; k < n; k++) {
                        if ((m & (1 << k)) != 0) continue;
                        int nm = m | (1 << k);
                        double nd = c[m, j] + d[j, k];
                        if (nd < c[nm, k]) { c[nm, k] = nd; p[nm, k] = j; }
                    }
                }

            int end = 0; double best = double.MaxValue;
            // The best end point over complete masks; ties keep the lowest index.
            for (int j = 0; j < n; j++) if (c[full - 1, j] < best) { best = c[full - 1, j]; end = j; }

            var order = new int[n];
            int mask = full - 1, cur = end;
            // Walks the predecessors backwards from the end, clearing each point's bit. For n=3
            // with the best path 2→0→1, this fills order[2]=1, then order[1]=0, then order[0]=2.
            for (int i = n - 1; i >= 0; i--) { order[i] = cur; int pr = p[mask, cur]; mask &= ~(1 << cur); cur = pr; }
            return order;
        }

        static int[] NearestNeighbour(List<BlockInfo> pts, double[,] d, int n)
        {
            // Start at the west-most instance, then always step to the nearest unused one.
            int start = 0;
            // West-most means the smallest X, then the smallest Y, then the ordinal-smallest
            // Owner, so the start does not depend on list order.
            for (int i = 1; i < n; i++)
                if (pts[i].P.X < pts[start].P.X || (pts[i].P.X == pts[start].P.X && (pts[i].P.Y < pts[start].P.Y || (pts[i].P.Y == pts[start].P.Y && string.CompareOrdinal(pts[i].Owner, pts[start].Owner) < 0)))) start = i;

            var used = new bool[n];
            var order = new int[n];
            order[0] = start; used[start] = true;
            for (int k = 1; k < n; k++) {
                int here = order[k - 1], best = -1; double bd = double.MaxValue;
                for (int j = 0; j < n; j++) if (!used[j] && d[here, j] < bd) { bd = d[here, j]; best = j; }
                order[k] = best; used[best] = true;
            }
            return order;
        }

        // 2-opt: reverse any stretch whose two joining links get shorter when swapped.
        static void TwoOpt(int[] order, double[,] d)
        {
            int n = order.Length;
            bool improved = true; int guard = 0;
            // Repeats full passes until one pass makes no change, with at most 200 passes.
            while (improved && guard++ < 200) {
                improved = false;
                for (int i = 0; i < n - 1; i++)
                    for (int k = i + 1; k < n; k++) {
                        double before = 0, after = 0;
                        // On an open chain a stretch that touches an end has only one joining
                        // link, so only the links that exist are compared.
                        if (i > 0) { before += d[order[i - 1], order[i]]; after += d[order[i - 1], order[k]]; }
                        if (k < n - 1) { before += d[order[k], order[k + 1]]; after += d[order[i], order[k + 1]]; }
                        // Reversing order[i..k] swaps the links (i-1,i) and (k,k+1) for (i-1,k)
                        // and (i,k+1). The 1e-12 margin stops rounding noise from causing endless
                        // reversals.
                        if (after < before - 1e-12) { Array.Reverse(order, i, k - i + 1); improved = true; }
                    }
            }
        }

        // Split a chain wherever a link is unusable — over the distance limit, banned, or blocked.
        static List<List<BlockInfo>> CutInvalid(List<BlockInfo> chain, double distDu, List<BlockInfo> obstacles)
        {
            // Each piece keeps the chain order, and no piece is ever empty.
            var pieces = new List<List<BlockInfo>>(); var cur = new List<BlockInfo>();
            for (int i = 0; i < chain.Count; i++) {
                cur.Add(chain[i]);
                if (i + 1 >= chain.Count) break;
                var dx = chain[i].P.X - chain[i + 1].P.X; var dy = chain[i].P.Y - chain[i + 1].P.Y;
                // The limit passed in is the item's pairLimit, not the raw configured distance. If
                // a chain A,B,C has a link B–C of 5 and the limit is 3, the result is [A,B] and
                // [C].
                bool ok = Math.Sqrt(dx * dx + dy * dy) <= distDu;
                string why;
                // Only the exact pair that was banned is excluded.
                if (ok && _banned.Contains(LinkKey(chain[i], chain[i+1]))) ok = false;
                if (ok && Blocked(chain[i], chain[i + 1], obstacles, out why)) ok = false;
                // A bad link closes the current piece; the next instance starts a new one.
                if (!ok) { pieces.Add(cur); cur = new List<BlockInfo>(); }
            }
            if (cur.Count > 0) pieces.Add(cur);
            return pieces;
        }

        // Then divide by WIDTH, so a line cannot range over too large an area.
        static List<List<BlockInfo>> CutByExtent(List<BlockInfo> chain, double maxExtentDu)
        {
            var pieces = new List<List<BlockInfo>>();
            if (chain.Count == 0) return pieces;
            // Chains of fewer than three instances, or chains whose bounding-box diagonal is
            // within the limit, are kept whole; a limit of 0 or less turns this split off.
            if (maxExtentDu <= 0 || Width(chain) <= maxExtentDu || chain.Count < 3) { pieces.Add(chain); return pieces; }

            // Cut at the longest link in the middle of the line.
            var ls = new List<double>(chain.Count - 1);
            for (int i = 0; i + 1 < chain.Count; i++) {
                var dx = chain[i].P.X - chain[i+1].P.X; var dy = chain[i].P.Y - chain[i+1].P.Y;
                ls.Add(Math.Sqrt(dx*dx+dy*dy));
            }
            // ls[i] is the length of the link between chain[i] and chain[i+1]. The two halves
            // split at index cut, and each half is checked again recursively.
            int cut = LandscapeSuite.Annotation.Tidy.ClumpCut.LongestMiddle(ls);
            AnnoLog.Line("    piece too wide — cut at its longest link");
            pieces.AddRange(CutByExtent(chain.GetRange(0, cut + 1), maxExtentDu));
            pieces.AddRange(CutByExtent(chain.GetRange(cut + 1, chain.Count - cut - 1), maxExtentDu));
            return pieces;
        }

        static double Width(List<BlockInfo> c)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var b in c) { if (b.P.X < x0) x0 = b.P.X; if (b.P.X > x1) x1 = b.P.X; if (b.P.Y < y0) y0 = b.P.Y; if (b.P.Y > y1) y1 = b.P.Y; }
            // Same diagonal measure as Clump.Extent, but computed without touching any Clump
            // fields.
            return Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
        }

        // Normalised so a↔b and b↔a ban the same link.
        static string LinkKey(BlockInfo a, BlockInfo b)
        {
            // Ordinal ordering on Owner: the pair ("b","a") and the pair ("a","b") both give
            // "a|b".
            return string.CompareOrdinal(a.Owner, b.Owner) <= 0 ? a.Owner + "|" + b.Owner : b.Owner + "|" + a.Owner;
        }

        static List<Clump> ThreadGroup(List<BlockInfo> pts, string pid, double distDu, double maxExtentDu, List<BlockInfo> obstacles)
        {
            var outRuns = new List<Clump>();
            if (pts.Count == 0) return outRuns;
            // A lone instance still becomes a one-member run, so the caller's count stays
            // consistent.
            if (pts.Count == 1) { var c = new Clump { Pid = pts[0].Pid, Vk = pts[0].Vk ?? "" }; c.Members.Add(pts[0]); outRuns.Add(c); return outRuns; }

            var chain = ShortestChain(pts);

            // Hard cuts come first, so extent splitting only sees stretches whose links are all
            // usable.
            foreach (var p in CutInvalid(chain, distDu, obstacles))
                foreach (var piece in CutByExtent(p, maxExtentDu)) {
                    var c = new Clump { Pid = pts[0].Pid, Vk = pts[0].Vk ?? "" };
                    c.Members.AddRange(piece);
                    outRuns.Add(c);
                }
            return outRuns;
        }

        // ------- resolving crossings -------

        // After every group has been threaded, check the lot again. Each time a crossing is
        // found, the link at the chosen side is banned and that WHOLE run is threaded afresh.
        static void ResolveCrossings(List<Clump> runs, int minCount, double distDu, Dictionary<string, double> distByPid, double maxExtentDu, List<BlockInfo> obstacles)
        {
            int rounds = 0, fixedN = 0;
            // At most 50 rounds. Each round fixes the first crossing found, so after a re-thread
            // the whole list is checked again.
            while (rounds++ < 50) {
                int ai, aSeg, bi, bSeg;
                if (!FindCrossing(runs, minCount, out ai, out aSeg, out bi, out bSeg)) break;

                // A true result means run a is the one cut and re-threaded; otherwise run b is.
                bool chooseB = PickCut(runs[ai], aSeg, runs[bi], bSeg, minCount);
                int wi = chooseB ? ai : bi, wSeg = chooseB ? aSeg : bSeg;   // the group we re-thread
                var reThread = runs[wi];
                // The cut segment joins Members[wSeg] and Members[wSeg+1]; that link is what gets
                // banned.
                var gone = reThread.Members[wSeg]; var there = reThread.Members[wSeg + 1];
                _banned.Add(LinkKey(gone, there));        // so threading stops offering it
                fixedN++;
                var pts = new List<BlockInfo>(reThread.Members);
                // Removing the run shifts later indices. This is fine because each round searches
                // again from the start and appends the new pieces at the end.
                runs.RemoveAt(wi);
                // Re-thread with the item's own distance; an item with none falls back to the configured one.
                double limit;
                // The per-item limit is looked up by Mark, the same key used when it was stored in
                // Build.
                string pidOf = pts.Count > 0 ? pts[0].Mark : reThread.Pid;
                if (distByPid == null || pidOf == null || !distByPid.TryGetValue(pidOf, out limit)) limit = distDu;
                var rethreaded = ThreadGroup(pts, reThread.Pid, limit, maxExtentDu, obstacles);
                runs.AddRange(rethreaded);
                if (fixedN <= 25) AnnoLog.Line("    wires crossed — banned @" + gone.Owner + " ↔ @" + there.Owner + ", re-threaded that group into " + rethreaded.Count + " piece(s)");
            }
            // The counter reaches 51 only when all 50 rounds ran without the search coming up
            // empty.
            if (rounds > 50) AnnoLog.Line("    STOPPED re-threading after " + 50 + " rounds — some wires may still cross");
            if (fixedN > 0) AnnoLog.Line("    " + fixedN + " crossing(s) resolved");
        }

        // Returns the SEGMENT indices too, because it chooses WHERE to cut.
        internal static bool FindCrossing(List<Clump> runs, int minCount, out int ai, out int aSeg, out int bi, out int bSeg)
        {
            // All outputs stay -1 when nothing crosses.
            ai = aSeg = bi = bSeg = -1;
            for (int a = 0; a < runs.Count; a++) {
                // Runs below minCount will be tagged individually, so their links are never drawn
                // and cannot count as crossing.
                if (runs[a].Members.Count < minCount) continue;
                for (int sa = 0; sa + 1 < runs[a].Members.Count; sa++)
                    for (int b = a + 1; b < runs.Count; b++) {
                        if (runs[b].Members.Count < minCount) continue;
                        for (int sb = 0; sb + 1 < runs[b].Members.Count; sb++) {
                            // Only segments of two different runs are compared (b > a); a chain
                            // crossing itself is not checked here. The first hit in scan order is
                            // returned.
                            if (Geo.SegsCross(runs[a].Members[sa].P, runs[a].Members[sa+1].P, runs[b].Members[sb].P, runs[b].Members[sb+1].P)) {
                                ai = a; aSeg = sa; bi = b; bSeg = sb;
                                return true;
                            }
                        }
                    }
            }
            return false;
        }

        // Which of two crossing runs to take a segment out of: the one that strands fewer instances,
        // then the larger, then the longer segment, then a stable alphabetical tie-break.
        static bool PickCut(Clump a, int aSeg, Clump b, int bSeg, int minCount)
        {
            // For example, a run of 5 cut at segment 1 with minCount 3 leaves 2 and 3, stranding
            // 2. If the other run strands 0, that other run is chosen.
            int sa = Stranded(a, aSeg, minCount), sb = Stranded(b, bSeg, minCount);
            if (sa != sb) return sa < sb;
            if (a.Members.Count != b.Members.Count) return a.Members.Count > b.Members.Count;
            double la = Len(a, aSeg), lb = Len(b, bSeg);
            if (Math.Abs(la - lb) > 1e-9) return la > lb;
            return string.CompareOrdinal(a.Members[aSeg].Owner, b.Members[bSeg].Owner) < 0;
        }
        // How many instances the cut would leave in pieces smaller than the minimum.
        static int Stranded(Clump c, int seg, int minCount)
        {
            // left counts members 0..seg and right counts the rest. A piece below minCount loses
            // all of its instances to individual tagging.
            int left = seg + 1, right = c.Members.Count - left, lost = 0;
            if (left  < minCount) lost += left;
            if (right < minCount) lost += right;
            return lost;
        }
        static double Len(Clump c, int seg)
        {
            var dx = c.Members[seg].P.X - c.Members[seg+1].P.X;
            var dy = c.Members[seg].P.Y - c.Members[seg+1].P.Y;
            return Math.Sqrt(dx*dx+dy*dy);
        }

        // ------- things in the way -------

        // True if a straight link between the two instances passes through the symbol of an
        // obstacle that belongs to another item.
        static bool Blocked(BlockInfo a, BlockInfo b, List<BlockInfo> obstacles, out string by)
        {
            by = null;
            if (obstacles == null) return false;
            // Bounding box of the link, used below to reject obstacles quickly before the exact
            // symbol test.
            double x0 = Math.Min(a.P.X, b.P.X), x1 = Math.Max(a.P.X, b.P.X);
            double y0 = Math.Min(a.P.Y, b.P.Y), y1 = Math.Max(a.P.Y, b.P.Y);
            foreach (var o in obstacles) {
                if (o == null) continue;
                if (o.Rect == null) continue;
                // An instance never blocks its own links, and neither does any instance of the
                // same item, since it could be part of the same chain.
                if (o.Owner == a.Owner || o.Owner == b.Owner) continue;
                if (string.Equals(o.Pid, a.Pid, StringComparison.Ordinal)) continue;
                if (Geo.PtInRect(a.P, o.Rect) || Geo.PtInRect(b.P, o.Rect)) continue;   // the link is built to begin and end exactly here
                // Rect is read as minX, minY, maxX, maxY; an obstacle box that misses the link's
                // box cannot block it.
                if (o.Rect[2] < x0 || o.Rect[0] > x1 || o.Rect[3] < y0 || o.Rect[1] > y1) continue;

                // Judge against the SYMBOL, not its box.
                if (Geo.SegHitsEllipse(a.P, b.P, o.Rect)) {
                    // Say WHERE the obstacle is, not just what it is.
                    by = "blocked by " + o.Pid + "@" + o.Owner + " (symbol Ø"
                        + (o.Rect[2]-o.Rect[0]).ToString("0.##") + "×" + (o.Rect[3]-o.Rect[1]).ToString("0.##")
                        + " centred " + ((o.Rect[0]+o.Rect[2])*0.5).ToString("0.#") + ","
                        + ((o.Rect[1]+o.Rect[3])*0.5).ToString("0.#") + ")";
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Find with path halving: each step points a node at its grandparent, which keeps later
        /// lookups short.
        /// </summary>
        static int Find(int[] uf, int i) { while (uf[i] != i) { uf[i] = uf[uf[i]]; i = uf[i]; } return i; }
        /// <summary>
        /// Joins two sets by making b's root a child of a's root; the set with the lower starting
        /// index does not always win.
        /// </summary>
        static void Union(int[] uf, int a, int b) { int ra = Find(uf, a), rb = Find(uf, b); if (ra != rb) uf[rb] = ra; }
    }
}
