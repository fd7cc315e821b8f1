/*
 * Places annotation texts in groups beside straight runs, rows and bands, sharing the drawing
 * context c through commits, rollbacks, counters and cancellation checks. LayRails runs up to 80
 * passes. Each pass finds runs near the remaining texts, estimates the cheapest average cost per
 * text for each run and side, lays the best candidate for real and removes the texts it placed.
 * FindRows collects collinear runs of three or more same-code blocks, and FindBands collects
 * height bands split at wide gaps. PlaceRow tries every arrangement, slide and leader slope for
 * one row, spacing each lane with SpreadOut and scoring it with EvalSet, and KeepBest commits the
 * winner.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace LandscapeSuite.Annotation.Tidy
{
    /// <summary>Row, band and rail ideas, the placement loops and the main loop.</summary>
    static partial class TE
    {
        // Lay rails for groups of texts near a straight run found in the drawing,
        // and return the texts left over.
        internal static List<Tgt> LayRails(Ctx c, List<Tgt> list)
        {
            // The copy leaves the caller's list untouched, and an empty list returns before any
            // grid is built.
            var left = new List<Tgt>(list);
            if (left.Count == 0) return left;
            var sw = Stopwatch.StartNew();
            var grid = MakeGrid(c);
            // The timing label says "kept" only when the cached grid is the very object MakeGrid
            // returned.
            Tm(c.RailCache != null && ReferenceEquals(((RailCache)c.RailCache).G, grid)
                ? "rails grid (kept)" : "rails grid (whole)", sw.ElapsedMilliseconds);
            // Each pass commits at most one rail. The loop ends after 80 passes, when no texts
            // remain, or when no candidate qualifies.
            for (int pass = 0; pass < 80 && left.Count > 0; pass++)
            {
                c.Check();
                double amax = 0; foreach (var tg in left) foreach (var a in tg.Anchors) if (a.R > amax) amax = a.R;
                // The reach within which a text can join a rail. For example, HW 2, Landing 1, Cap
                // 3, largest anchor R 0.5 and D 1 give 7.5.
                double rng = c.HW + c.Landing + c.Cap + amax + c.D;
                var tf = Stopwatch.StartNew();
                // A null result from the nearby search falls back to a search over the whole grid.
                var got = FindRailsNear(c, grid, left, rng) ?? FindRails(c, grid);
                Tm("rails find", tf.ElapsedMilliseconds);
                var byKey = new Dictionary<string, List<RailCand>>();
                var order = new List<string>();
                foreach (var raw in got)
                {
                    // For a 'v' run, C is an x and A0..A1 span y. Otherwise C is a y and A0..A1
                    // span x.
                    bool hv = raw.O == 'v';
                    var cross = new List<Tgt>();
                    foreach (var tg in left)
                    {
                        var b = tg.BBox;
                        // The expression is true when the box lies wholly outside the run's
                        // rectangle grown by rng, so only texts whose box reaches that rectangle
                        // go into cross.
                        bool near = hv ? b.X1 < raw.C - rng || b.X0 > raw.C + rng || b.Y1 < raw.A0 - rng || b.Y0 > raw.A1 + rng
                                       : b.Y1 < raw.C - rng || b.Y0 > raw.C + rng || b.X1 < raw.A0 - rng || b.X0 > raw.A1 + rng;
                        if (!near) cross.Add(tg);
                    }
                    if (cross.Count == 0) continue;
                    foreach (int s in RailSides(c.O.Side, hv))
                    {
                        var picks = new List<Pick>();
                        foreach (var tg in cross) { var p = RailPick(c, tg, raw, s); if (p != null) picks.Add(p); }
                        if (picks.Count == 0) continue;
                        // The stable sort keeps list order among equal costs, so the result is
                        // repeatable.
                        G.StableSort(picks, (p, q) => p.Cost.CompareTo(q.Cost));
                        // Counts how many texts fit along the run at Pitch. A length of 10 with
                        // pitch 3 gives floor(3.33)+1 = 4. The 1e-9 stops an exact multiple such
                        // as 9/3 from rounding down to 2.
                        int most = (int)Math.Floor((raw.A1 - raw.A0) / c.Pitch + 1e-9) + 1;
                        double run = 0; double best = double.PositiveInfinity; int taken = 0;
                        for (int k = 0; k < Math.Min(most, picks.Count); k++)
                        {
                            run += picks[k].Cost;
                            // Averages the fixed cost and the k+1 cheapest picks and keeps the
                            // count with the lowest average. With a fixed cost of 10 and picks
                            // costing 1, 2 and 9, the averages are 11, 6.5 and 7.33, so two are
                            // taken.
                            double r = (RailFixed + run) / (k + 1);
                            if (r < best) { best = r; taken = k + 1; }
                        }
                        if (best > RailMaxRatio) continue;
                        var rc = new RailCand { Rail = raw, S = s, Sel = picks.GetRange(0, taken), Est = best };
                        // Candidates on the same side taking the same texts share a key;
                        // only the two best estimates per key are kept.
                        var keys = rc.Sel.ConvertAll(p => p.T.Id); keys.Sort(StringComparer.Ordinal);
                        // The empty string forces string concatenation, so the char and the int
                        // are joined as text and not added as numbers.
                        string k2 = raw.O + "" + s + ":" + string.Join(",", keys.ToArray());
                        List<RailCand> dst;
                        // order records keys as they first appear, so candidates are gathered in a
                        // repeatable order and not in dictionary order.
                        if (!byKey.TryGetValue(k2, out dst)) { dst = new List<RailCand>(); byKey[k2] = dst; order.Add(k2); }
                        dst.Add(rc);
                        G.StableSort(dst, (a, b) => a.Est.CompareTo(b.Est));
                        if (dst.Count > 2) dst.RemoveRange(2, dst.Count - 2);
                    }
                }
                var cands = new List<RailCand>();
                foreach (var kk in order) cands.AddRange(byKey[kk]);
                // Candidates run from the lowest estimate upward.
                G.StableSort(cands, (a, b) => a.Est.CompareTo(b.Est));
                RailLay best2 = null; double bestRatio = double.PositiveInfinity;
                foreach (var cand in cands)
                {
                    // cands are ascending by Est, so once an estimate is not below the best laid
                    // ratio, every later candidate can be skipped.
                    if (best2 != null && cand.Est >= bestRatio) break;
                    var sel = cand.Sel;
                    // At most six tries per candidate. A null lay drops the last pick, which is
                    // the costliest because sel keeps the cost order.
                    for (int k = 0; k < 6 && sel.Count > 0; k++)
                    {
                        var r = LayRail(c, cand.Rail, cand.S, sel);
                        if (r == null) { sel = sel.GetRange(0, sel.Count - 1); continue; }
                        if (r.Bad.Count == 0)
                        {
                            // The ratio uses the real laid cost, not the estimate. A clean lay
                            // ends this candidate's tries whether or not it wins.
                            double ratio = (RailFixed + r.Cost) / sel.Count;
                            if (ratio <= RailMaxRatio && (best2 == null || ratio < bestRatio))
                            { bestRatio = ratio; best2 = r; break; }
                            break;               // settled, another cannot be better
                        }
                        // A text that cannot take a place beside the rail is left where it is.
                        var drop = new HashSet<Pick>(r.Bad);
                        sel = sel.FindAll(p => !drop.Contains(p));
                    }
                }
                // No rail qualified this pass, and later passes would find the same, so the loop
                // stops.
                if (best2 == null) break;
                var done = new HashSet<Tgt>();
                // Each placed text is committed under the label "rail" and tagged into the grid,
                // and later passes run against that updated grid.
                foreach (var ev in best2.Evs) { var ft = Commit(c, ev, "rail"); GridTag(c, grid, ft); done.Add(ev.T); }
                c.Rails++;
                left = left.FindAll(t => !done.Contains(t));
            }
            return left;
        }

        /// <summary>
        /// Only "block" texts are grouped, keyed by Code with null taken as empty, and keys are
        /// handled in first-seen order. Each round takes the largest collinear set in the pool,
        /// cuts it into rows, and removes the whole set, so the pool shrinks by at least three each
        /// round.
        /// </summary>
        static List<Row> FindRows(Ctx c, List<Tgt> list)
        {
            var keys = new List<string>();
            var groups = new Dictionary<string, List<Tgt>>(StringComparer.Ordinal);
            foreach (var t in list) if (t.Kind == "block")
            {
                var k = t.Code ?? "";
                List<Tgt> g;
                if (!groups.TryGetValue(k, out g)) { g = new List<Tgt>(); groups[k] = g; keys.Add(k); }
                g.Add(t);
            }
            var rows = new List<Row>();
            foreach (var key in keys)
            {
                var pool = new List<Tgt>(groups[key]);
                while (pool.Count >= 3)
                {
                    c.Check();
                    // The near-neighbour distance anchors the tolerance for lying on a line.
                    var ng = pool.Count > 60 ? PoolGrid.Of(pool) : null;
                    var nd = new List<double>();
                    if (ng != null) for (int i = 0; i < pool.Count; i++) nd.Add(ng.NearestDist(i));
                    // When this condition is false, the brute-force loop below measures each
                    // point's nearest neighbour in O(n²).
                    if (ng != null && ScoreCheck) RowsCheck(pool, ng);
                    else foreach (var a in pool)
                    {
                        double m = double.PositiveInfinity;
                        foreach (var b in pool) if (!ReferenceEquals(b, a)) m = Math.Min(m, G.Dist(a.X, a.Y, b.X, b.Y));
                        nd.Add(m);
                    }
                    var srt = new List<double>(nd); srt.Sort();
                    // The upper median of the nearest distances. For [1, 2, 3, 10] this is index
                    // 2, giving 3.
                    double nearest = srt[srt.Count >> 1];
                    double tol = Math.Max(0.3 * c.M, CoverMax * nearest);
                    List<Tgt> best = null; Pt bestU = default(Pt);
                    bool big = pool.Count > 60;
                    for (int i = 0; i < pool.Count; i++)
                    {
                        // Small group: every pair. Large group: the nearest neighbours only,
                        // each pair once.
                        IEnumerable<int> nb;
                        // Small pools list only j > i, so each unordered pair is tried once.
                        if (!big) { var lst0 = new List<int>(); for (int k = i + 1; k < pool.Count; k++) lst0.Add(k); nb = lst0; }
                        else
                        {
                            // RowsByGroups may update best and bestU through ref, and when it
                            // returns true the pair search for i is skipped.
                            if (ng != null && RowsByGroups(pool, i, ng, tol, ref best, ref bestU)) continue;
                            nb = Nearest(pool, i, big ? 6 : pool.Count - 1);
                        }
                        foreach (var j in nb)
                        {
                            // Pairs are tried only from the lower index, so a pair reached from
                            // both ends is not counted twice.
                            if (big && j <= i) continue;
                            var a = pool[i]; var b = pool[j];
                            // Coincident points would divide by zero when the direction is
                            // normalised.
                            double d = G.Dist(a.X, a.Y, b.X, b.Y); if (d < 1e-6) continue;
                            var u = new Pt((b.X - a.X) / d, (b.Y - a.Y) / d);
                            var cand = (ng != null ? ng.OnLine(a, u, tol) : null)
                                       ?? pool.FindAll(q => Math.Abs((q.X - a.X) * u.Y - (q.Y - a.Y) * u.X) <= tol);
                            // The strict comparison keeps the first set found among ties of equal
                            // size.
                            if (cand.Count >= 3 && (best == null || cand.Count > best.Count)) { best = cand; bestU = u; }
                        }
                    }
                    if (best == null) break;
                    // Point the direction into the right half-plane so the order along it is fixed.
                    Pt u2 = bestU;
                    // Flips the direction so X > 0, or X ≈ 0 with Y ≥ 0. For example, (-0.6, 0.8)
                    // becomes (0.6, -0.8).
                    if (u2.X < -1e-9 || (Math.Abs(u2.X) <= 1e-9 && u2.Y < 0)) u2 = new Pt(-u2.X, -u2.Y);
                    Tgt o = best[0];
                    Func<Tgt, double> Alg = q => (q.X - o.X) * u2.X + (q.Y - o.Y) * u2.Y;
                    var srtb = new List<Tgt>(best); G.StableSort(srtb, (p, q) => Alg(p).CompareTo(Alg(q)));
                    var gaps = new List<double>();
                    for (int k = 1; k < srtb.Count; k++) gaps.Add(Alg(srtb[k]) - Alg(srtb[k - 1]));
                    var gs = new List<double>(gaps); gs.Sort();
                    double med = gs[gs.Count >> 1];
                    var line = new List<Tgt> { srtb[0] };
                    var n = new Pt(-u2.Y, u2.X);
                    for (int k = 1; k < srtb.Count; k++)
                    {
                        // A gap over twice the median or under 0.4 of it ends the current row,
                        // which is kept only with three or more members. With a median of 5, gaps
                        // of 11 and 1.5 both split the row.
                        if (gaps[k - 1] > 2.0 * med || gaps[k - 1] < 0.4 * med)
                        { if (line.Count >= 3) rows.Add(new Row { Members = line, U = u2, N = n, Kind = "row" }); line = new List<Tgt>(); }
                        line.Add(srtb[k]);
                    }
                    if (line.Count >= 3) rows.Add(new Row { Members = line, U = u2, N = n, Kind = "row" });
                    // Every member of the collinear set leaves the pool, including those in pieces
                    // too short to keep, so the while loop always ends.
                    var gone = new HashSet<Tgt>(best);
                    pool = pool.FindAll(q => !gone.Contains(q));
                }
            }
            return rows;
        }

        /// <summary>
        /// Returns up to k other indices by rising distance. List.Sort is unstable, so ties may
        /// come back in any order.
        /// </summary>
        static List<int> Nearest(List<Tgt> pool, int i, int k)
        {
            var ds = new List<KeyValuePair<double, int>>();
            for (int j = 0; j < pool.Count; j++) if (j != i) ds.Add(new KeyValuePair<double, int>(G.Dist(pool[i].X, pool[i].Y, pool[j].X, pool[j].Y), j));
            ds.Sort((a, b) => a.Key.CompareTo(b.Key));
            var r = new List<int>();
            for (int j = 0; j < k && j < ds.Count; j++) r.Add(ds[j].Value);
            return r;
        }

        /// <summary>
        /// Texts are taken from highest Y down, and each joins the previous line when it lies
        /// within Vt of that line's running mean Y. Each line is sorted by X and split where the
        /// gap between edges (X ± R) exceeds max(2D, 3M). Bands have no minimum size, and every
        /// line has at least one member.
        /// </summary>
        static List<Row> FindBands(Ctx c, List<Tgt> blocks)
        {
            // Group by height into lines, then split each line at wide gaps.
            double Vt = Math.Max(0.6 * c.D, 0.8 * c.M);
            var sorted = new List<Tgt>(blocks);
            G.StableSort(sorted, (a, b) => b.Y.CompareTo(a.Y));
            var lines = new List<List<Tgt>>();
            var sums = new List<double>();
            foreach (var b in sorted)
            {
                int last = lines.Count - 1;
                if (last >= 0 && Math.Abs(sums[last] / lines[last].Count - b.Y) <= Vt)
                { lines[last].Add(b); sums[last] += b.Y; }
                else { lines.Add(new List<Tgt> { b }); sums.Add(b.Y); }
            }
            var rows = new List<Row>();
            foreach (var line in lines)
            {
                var lt = new List<Tgt>(line);
                G.StableSort(lt, (p, q) => p.X.CompareTo(q.X));
                List<Tgt> seg = new List<Tgt> { lt[0] };
                for (int k = 1; k < lt.Count; k++)
                {
                    if (lt[k].X - lt[k].R - (lt[k - 1].X + lt[k - 1].R) > Math.Max(2.0 * c.D, 3.0 * c.M))
                    { rows.Add(new Row { Members = seg, U = new Pt(1, 0), N = new Pt(0, 1), Kind = "band" }); seg = new List<Tgt>(); }
                    seg.Add(lt[k]);
                }
                rows.Add(new Row { Members = seg, U = new Pt(1, 0), N = new Pt(0, 1), Kind = "band" });
            }
            return rows;
        }

        /// <summary>Positions at least P apart in order, closest (least squares) to vals, by isotonic regression.</summary>
        internal static List<double> SpreadOut(List<double> vals, double P)
        {
            // Subtracting i·P turns "at least P apart" into "non-decreasing". mu holds block sums
            // and cnt holds block sizes, and blocks whose mean exceeds the next block's are
            // merged. The input must already be ascending, and an empty list returns empty.
            var mu = new List<double>(); var cnt = new List<int>();
            for (int i = 0; i < vals.Count; i++)
            {
                mu.Add(vals[i] - i * P); cnt.Add(1);
                // For example, vals [0, 1, 5] with P 2 shift to [0, -1, 1]. The first two merge to
                // a mean of -0.5, and adding back [0, 2, 4] gives [-0.5, 1.5, 5].
                while (mu.Count > 1 && mu[mu.Count - 2] / cnt[cnt.Count - 2] > mu[mu.Count - 1] / cnt[cnt.Count - 1])
                {
                    int a = mu.Count - 2, b = mu.Count - 1;
                    mu[a] += mu[b]; cnt[a] += cnt[b]; mu.RemoveAt(b); cnt.RemoveAt(b);
                }
            }
            var pos = new List<double>();
            for (int i = 0; i < mu.Count; i++) for (int k = 0; k < cnt[i]; k++) pos.Add(mu[i] / cnt[i]);
            for (int i = 0; i < pos.Count; i++) pos[i] += i * P;
            return pos;
        }

        /// <summary>
        /// Returns the side signs in trial order. The preferred direction comes from c.O.Side, with
        /// (0.2, 1) for any other value, and +1 comes first when nv points with it. For nv (0, 1)
        /// and "bottom", the dot product is -1, giving {-1, 1}.
        /// </summary>
        static int[] SideOrder(Ctx c, Pt nv)
        {
            double px = 0.2, py = 1;
            switch (c.O.Side) { case "top": px = 0; py = 1; break; case "bottom": px = 0; py = -1; break; case "left": px = -1; py = 0; break; case "right": px = 1; py = 0; break; }
            return nv.X * px + nv.Y * py >= 0 ? new[] { 1, -1 } : new[] { -1, 1 };
        }

        static SetRes EvalSet(Ctx c, List<SetItem> items, double slack)
        {
            // Takes a mark first. Each item is then evaluated and committed unlabelled, so later
            // items and the rechecks see the whole set, and everything is rolled back to the mark
            // at the end.
            int[] m0 = Mark(c);
            var evs = new List<Ev>();
            foreach (var it in items) { var ev = EvalTag(c, it.T, it.X, it.Y, it.An, it.Axis, it.Head, slack); ev.LineKey = it.Key; evs.Add(ev); Commit(c, ev, ""); }
            int hard = 0, crowns = 0; var bad = new List<Ev>();
            foreach (var ev in evs)
            {
                var chk = Recheck(c, ev, slack);
                // A text counts as lost when its Vis exceeds Cap or its Rng is positive. It is bad
                // when lost, when the recheck is not clear, or when it has any cover.
                bool lost = ev.Vis > c.Cap + 1e-9 || ev.Rng > 0;
                if (!chk.Clear || lost || chk.F.Cover > 0) bad.Add(ev);
                hard += chk.F.Hard + chk.L.Hard + (lost ? 1 : 0); crowns += chk.F.Crowns;
            }
            Rollback(c, m0);
            // Score weights hard failures over crowns over bad texts. One hard, two crowns and
            // three bad give 100 + 20 + 3 = 123.
            return new SetRes { Evs = evs, Bad = bad, Score = hard * 100 + crowns * 10 + bad.Count };
        }

        /// <summary>Put the winning set down for good, return the texts left out.</summary>
        static List<Tgt> KeepBest(Ctx c, SetRes best, string label)
        {
            var bs = new HashSet<Ev>(best.Bad);
            var keep = best.Evs.FindAll(ev => !bs.Contains(ev));
            foreach (var ev in keep) Commit(c, ev, label);
            // Kept texts are counted per lane key, with null taken as "0". Each lane with two or
            // more texts adds one to c.Rows.
            var lines = new Dictionary<string, int>();
            foreach (var ev in keep) { var k = ev.LineKey ?? "0"; int v; lines.TryGetValue(k, out v); lines[k] = v + 1; }
            foreach (var v in lines.Values) if (v >= 2) c.Rows++;
            return best.Bad.ConvertAll(ev => ev.T);
        }

        /// <summary>
        /// Lay a row or band by trying arrangements, slides and leader slopes. The best set
        /// is kept and the texts left out are returned.
        /// </summary>
        static List<Tgt> PlaceRow(Ctx c, Row row, string mode)
        {
            // Positions are measured from the first member: Au along the row and Pn across it.
            var ms = row.Members; int N = ms.Count;
            Pt u = row.U, nv = row.N;
            Tgt o = ms[0]; double P = c.Pitch;
            Func<Tgt, double> Au = m => (m.X - o.X) * u.X + (m.Y - o.Y) * u.Y;
            Func<Tgt, double> Pn = m => (m.X - o.X) * nv.X + (m.Y - o.Y) * nv.Y;
            var along = ms.ConvertAll(m => Au(m));
            bool crowded = false;
            // The row is crowded when any two consecutive members sit closer than Pitch along the
            // row.
            for (int i = 1; i < N; i++) if (along[i] - along[i - 1] < P - 1e-9) crowded = true;
            var ords = SideOrder(c, nv);

            // Arrangements: alternating sides and two tiers only when crowded in close mode,
            // then one line on each side.
            var arrs = new List<Arr>();
            if (mode == "close" && crowded)
            {
                foreach (int s in ords)
                {
                    var parts = new List<Part>();
                    // Odd-indexed members go to the opposite side.
                    for (int i = 0; i < N; i++) parts.Add(new Part { I = i, S = (i % 2 == 1) ? -s : s, Tier = 0 });
                    arrs.Add(new Arr { Kind = "alternate", Parts = parts });
                }
                foreach (int s in ords)
                {
                    var parts = new List<Part>();
                    // Odd-indexed members take tier 1, which OffOf pushes one pitch further out.
                    for (int i = 0; i < N; i++) parts.Add(new Part { I = i, S = s, Tier = i % 2 });
                    arrs.Add(new Arr { Kind = "two tiers", Parts = parts });
                }
            }
            // The single-line arrangement on each side is always added, so arrs is never empty.
            foreach (int s in ords)
            { var parts = new List<Part>(); for (int i = 0; i < N; i++) parts.Add(new Part { I = i, S = s, Tier = 0 }); arrs.Add(new Arr { Kind = crowded ? "spread" : "line", Parts = parts }); }

            // Each slide adds that many D to the offset from the body edge.
            double[] slides = mode == "close" ? new[] { 0.0, 0.5, 1.0 } : new[] { 0.0, 0.5, 1.0, 1.5 };
            double slack = mode == "close" ? c.SlackClose : 0.0;
            // The body's own edge, from its text width. The clearance runs from here.
            double edgeP = double.NegativeInfinity, edgeM = double.PositiveInfinity;
            // edgeP is the furthest extent on the +normal side and edgeM on the −normal side, each
            // including the member's R.
            foreach (var m in ms) { edgeP = Math.Max(edgeP, Pn(m) + m.R); edgeM = Math.Min(edgeM, Pn(m) - m.R); }
            Func<int, double> Edge = s => s > 0 ? edgeP : edgeM;
            string axis = Math.Abs(nv.Y) > Math.Abs(nv.X) ? "v" : "h";
            // Leader slopes to try: the base angle leaning either way, and straight as well
            // unless bending is never allowed.
            double theta = BaseAngle(c);
            // tanAlt is the cotangent of the base angle, so 45° gives 1 and 60° gives 0.577. From
            // 89.5° up the leader counts as straight.
            double tanAlt = theta >= 89.5 ? 0 : 1.0 / Math.Tan(theta * Math.PI / 180.0);
            // Each decline is {lean, sign of lean}. A straight leader alone is tried when there is
            // no lean.
            var declines = tanAlt == 0 ? new List<double[]> { new[] { 0.0, 1.0 } }
                                      : new List<double[]> { new[] { tanAlt, 1.0 }, new[] { tanAlt, -1.0 } };
            // Straight is added after the leaning slopes, so it is tried last.
            if (tanAlt != 0 && !NeverBend(c)) declines.Add(new[] { 0.0, 1.0 });
            // Depth past the body edge, before or after the text width sticks out.
            Func<int, double, double> EndOff = (s, off) => axis == "v" ? off : off - s * (c.Landing + c.HW);
            // Head lean and the depth it puts on the body edge, for each decline.
            double d0 = 0, l0 = 1;
            double sinT = Math.Sin(theta * Math.PI / 180.0);
            // Worked example: edge 4, s = 1, Stub 1, R 0.5, straight, slide 0.5, D 2, tier 1, P 3
            // give 4 + 1.5 + 1 + 3 = 9.5. OffOf and SpanOf read d0 and l0 when called, so they
            // follow the decline set in the loop.
            Func<int, int, double, double> OffOf = (s, tier, ex) => Edge(s) + s * ((c.Stub + c.R) * (d0 != 0 ? sinT : 1.0) + ex * c.D + tier * P);
            // How far along the line a body can be and keep its leader inside the drawing.
            Func<int, double, double[]> SpanOf = (s, off) =>
            {
                var b = c.B; double rr = c.R;
                // ds is the leader's x direction. When that is nearly zero, c.Pref decides it.
                double dx = u.X * l0 * d0 + nv.X * s; int ds = Math.Abs(dx) < 1e-9 ? c.Pref : Math.Sign(dx);
                double dperp = axis == "v" ? ds * (c.Landing + c.HW) : 0.0;
                double lo = double.NegativeInfinity, hi = double.PositiveInfinity;
                // Narrows [lo, hi] to the t where c0 + cu·t lies in [a, z]. For c0 0, cu -1 and
                // [2, 8] this gives [-8, -2]. A flat coordinate outside the range empties the
                // interval.
                Action<double, double, double, double> C1 = (c0, cu, a, z) =>
                {
                    if (Math.Abs(cu) < 1e-9) { if (c0 < a || c0 > z) { lo = double.PositiveInfinity; hi = double.NegativeInfinity; } return; }
                    double t1 = (a - c0) / cu, t2 = (z - c0) / cu;
                    lo = Math.Max(lo, Math.Min(t1, t2)); hi = Math.Min(hi, Math.Max(t1, t2));
                };
                C1(o.X + nv.X * off + dperp, u.X, b.X0 + rr, b.X1 - rr);
                C1(o.Y + nv.Y * off, u.Y, b.Y0 + rr, b.Y1 - rr);
                return new[] { lo, hi };
            };
            SetRes best = null;
            foreach (var decl in declines)
            {
                d0 = decl[0]; l0 = decl[1];
                // A zero score cannot be beaten, so further slopes are skipped.
                if (best != null && best.Score == 0) break;
                foreach (double ex in slides)
                {
                    foreach (var arr in arrs)
                    {
                        // Group the parts into lanes by side and tier.
                        var lanes = new List<string>();
                        var kept = new Dictionary<string, List<Part>>();
                        foreach (var pt in arr.Parts)
                        {
                            // The side:tier key also becomes each item's LineKey, which KeepBest
                            // uses to count rows.
                            string k = pt.S + ":" + pt.Tier;
                            List<Part> got; if (!kept.TryGetValue(k, out got)) { got = new List<Part>(); kept[k] = got; lanes.Add(k); }
                            got.Add(pt);
                        }
                        // Order each lane along the line, shifted by how far a leaning leader
                        // carries it, and spread it out to the pitch.
                        var pos = new Dictionary<int, double>();
                        foreach (string key in lanes)
                        {
                            var part = kept[key];
                            var cut = part.ConvertAll(pt =>
                            {
                                double off = OffOf(pt.S, pt.Tier, ex);
                                // A leaning leader moves the text along the row by the lean times
                                // how far its end lies past the member across the row. Straight
                                // leaders add nothing.
                                return new KeyValuePair<Part, double>(pt, along[pt.I] + l0 * d0 * Math.Max(0.0, pt.S * (EndOff(pt.S, off) - Pn(ms[pt.I]))));
                            });
                            G.StableSort(cut, (q, r) => q.Value.CompareTo(r.Value));
                            // SpreadOut needs ascending input, which is why the lane is sorted
                            // first.
                            var vals = SpreadOut(cut.ConvertAll(q => q.Value), P);
                            // With leaning leaders the lane is pushed back inside the span
                            // where its leaders stay in the drawing, when it fits there.
                            if (d0 != 0)
                            {
                                // All parts of a lane share side and tier, so the first part's
                                // offset holds for the whole lane.
                                var pt = cut[0].Key; double off = OffOf(pt.S, pt.Tier, ex);
                                var sp = SpanOf(pt.S, off);
                                // The lane is clamped only when it fits in the span at full pitch.
                                if (sp[1] - sp[0] >= (vals.Count - 1) * P)
                                {
                                    // Clamps the low end, then the high end, twice. Span [0, 10],
                                    // P 3 and vals [-2, 1, 4] become [0, 3, 6].
                                    for (int pass = 0; pass < 2; pass++)
                                    {
                                        if (vals[0] < sp[0]) { vals[0] = sp[0]; for (int i = 1; i < vals.Count; i++) vals[i] = Math.Max(vals[i], vals[i - 1] + P); }
                                        if (vals[vals.Count - 1] > sp[1]) { vals[vals.Count - 1] = sp[1]; for (int i = vals.Count - 2; i >= 0; i--) vals[i] = Math.Min(vals[i], vals[i + 1] - P); }
                                    }
                                }
                            }
                            for (int i = 0; i < cut.Count; i++) pos[cut[i].Key.I] = vals[i];
                        }
                        var items = arr.Parts.ConvertAll(pt =>
                        {
                            var m = ms[pt.I];
                            double off = OffOf(pt.S, pt.Tier, ex);
                            double al = pos[pt.I];
                            // Each text uses its first anchor. Heads bend on the "v" axis and keep
                            // otherwise, on side c.Pref.
                            var si = new SetItem { T = m, X = o.X + u.X * al + nv.X * off, Y = o.Y + u.Y * al + nv.Y * off, An = m.Anchors[0], Axis = axis,
                                                   Key = pt.S + ":" + pt.Tier,
                                                   Head = axis == "v" ? new Head { Mode = "bend", Side = c.Pref } : new Head { Mode = "keep", Side = c.Pref } };
                            return si;
                        });
                        var res = EvalSet(c, items, slack);
                        res.Kind = arr.Kind + (d0 != 0 ? ", at " + theta + "°" : "");
                        // The strict comparison keeps the earliest trial among equal scores, so
                        // the loop order sets the preference.
                        if (best == null || res.Score < best.Score) best = res;
                        if (best.Score == 0) break;
                    }
                    if (best.Score == 0) break;
                }
            }
            // best is always set because declines, slides and arrs are never empty.
            return KeepBest(c, best, row.Kind + " (" + best.Kind + ")");
        }
    }
}
