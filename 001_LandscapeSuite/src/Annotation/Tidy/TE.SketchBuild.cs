/*
 * Lays out leader-line tags (SkT) around groups of anchors. Build stacks a group into one pocket
 * beyond the crowns it must clear. SideComb and CombSide comb unplaced tags into a left or right
 * column, and ReachFurther retries single tags at larger capMul levels. RingKnots and Ring re-lay
 * every tag of a mass round its bounding box through an assignment solve. FindRowsIn, ExitsOf,
 * GapLeans, ShelfTag and Spaced are geometry helpers. All of them share the Sketch fields placed,
 * fixedT, stacks, byId and capMul: CombSide and Ring append to placed, CombSide also appends a
 * StackRec to stacks, and Ring first removes from placed and fixedT the tags it replaces.
 */
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    internal static partial class TE
    {
        internal sealed partial class Sketch
        {
            /// <summary>
            /// Places every tag of ts as one stack in the pocket P and prices it. The cost is each
            /// tag's Len plus half the length of its first leader segment. The result is null when
            /// a side pocket would put a row closer than R in Y to that row's own anchor. When keep
            /// is true, the order of ts is used as given instead of being sorted.
            /// </summary>
            private Built Build(List<SkT> ts, Pocket P, Gp gp, bool keep)
            {
                // The anchors' bounding box is built here, and nudge ends as their mean Y. For
                // example, anchor Y values 10 and 20 with n = 2 give nudge 5 + 10 = 15.
                List<Anc> an = ts.ConvertAll(t => t.Anchor);
                int n = ts.Count; double pitch = StackPitch(gp);
                double mnX = double.PositiveInfinity, mxX = double.NegativeInfinity, mnY = double.PositiveInfinity, mxY = double.NegativeInfinity, nudge = 0;
                foreach (var a in an) { mnX = Math.Min(mnX, a.X); mxX = Math.Max(mxX, a.X); mnY = Math.Min(mnY, a.Y); mxY = Math.Max(mxY, a.Y); nudge += a.Y / n; }
                // Obstacles come from the mass of the first anchor when it has one. Otherwise they
                // are the crowns from NearC that lie within 5 * D of some anchor on both axes.
                Mass m = MassOf(an[0]);
                List<Crown> clusterCs = m != null ? m.Plants
                    : NearC(c, mnX - 5 * D, mnY - 5 * D, mxX + 5 * D, mxY + 5 * D).FindAll(p => an.Exists(a => Math.Abs(a.X - p.X) < 5 * D && Math.Abs(a.Y - p.Y) < 5 * D));
                double weight = 0; var result = new List<SkT>();
                // ord is non-null only when keep is set, and a non-null ord is what skips the
                // sorts below.
                var ord = keep ? new List<SkT>(ts) : null;
                // sn is the index a new stack record would take, and it is passed to every Make
                // call.
                int sn = stacks.Count;
                if (P.Dir == "up" || P.Dir == "down")
                {
                    // In an up or down pocket, "col" lines the tags up on a column sx past the
                    // outermost anchor on side. Otherwise sx is 0 and each tag hangs off its own
                    // anchor's X.
                    int sgn = P.Dir == "up" ? 1 : -1; int side = P.Side;
                    bool col = P.Shape == "col";
                    double sx = col ? (side > 0 ? mxX : mnX) + side * (g + R + P.Off) : 0;
                    double Xa = sx + side * L, Xc = Xa + side * (W / 2);
                    // Xlo and Xhi span the anchors plus the ground the tags cover. Crowns outside
                    // this band (with 0.3 * M slack) do not push the rows further out.
                    double Xlo = col ? Math.Min(mnX, Xc - W / 2) : Math.Min(mnX, mnX + side * (L + W));
                    double Xhi = col ? Math.Max(mxX, Xc + W / 2) : Math.Max(mxX, mxX + side * (L + W));
                    double yend = sgn > 0 ? mxY + R : mnY - R;
                    foreach (var cc in clusterCs)
                    {
                        if (cc.X + cc.R < Xlo - 0.3 * M || cc.X - cc.R > Xhi + 0.3 * M) { continue; }
                        // Only crowns not clearly behind the start (Y at least mnY - 0.01 * M for
                        // up) extend yend to their far edge.
                        if (sgn > 0 && cc.Y >= mnY - 0.01 * M) { yend = Math.Max(yend, cc.Y + cc.R); }
                        else if (sgn < 0 && cc.Y <= mxY + 0.01 * M) { yend = Math.Min(yend, cc.Y - cc.R); }
                    }
                    // The first row sits g + H / 2 + P.Step beyond yend, and later rows step
                    // outward by pitch.
                    double Yn = yend + sgn * (g + H / 2 + P.Step);
                    var @out = new List<SkT>(ts);
                    // With side = 1 the comparator puts larger anchor X first, so the anchor
                    // farthest toward the stack's side takes the row nearest the cluster. With
                    // side = -1 the order reverses.
                    if (ord == null) { G.StableSort(@out, (a, b) => (side * (b.Anchor.X - a.Anchor.X)).CompareTo(0.0)); }
                    for (int i = 0; i < n; i++)
                    {
                        var t = @out[i];
                        double Y = Yn + sgn * i * pitch;
                        double cx = col ? sx : t.Anchor.X;
                        // Make gets three points on row Y: one L beyond cx, one at the anchor's X
                        // in column mode (otherwise at cx), and the tag centre L + W / 2 beyond
                        // cx.
                        result.Add(Make(t, new Pt(cx + side * L, Y), new Pt(col ? t.Anchor.X : cx, Y), new Pt(cx + side * (L + W / 2), Y), side, sn, P.Dir));
                    }
                }
                else
                {
                    int sgn = P.Dir == "right" ? 1 : -1;
                    // Side stacks are centred on the mean anchor Y shifted by P.Shift and are n *
                    // pitch tall.
                    double span = n * pitch; double Ym = nudge + P.Shift;
                    double xend = sgn > 0 ? mxX + R : mnX - R;
                    foreach (var cc in clusterCs)
                    {
                        // A crown is ignored when it sits more than 0.3 * M outside the Y range
                        // covered by both the anchors and the stack.
                        if (cc.Y + cc.R < Math.Min(mnY, Ym - span / 2) - 0.3 * M || cc.Y - cc.R > Math.Max(mxY, Ym + span / 2) + 0.3 * M) { continue; }
                        if (sgn > 0 && cc.X >= mnX - 0.01 * M) { xend = Math.Max(xend, cc.X + cc.R); }
                        else if (sgn < 0 && cc.X <= mxX + 0.01 * M) { xend = Math.Min(xend, cc.X - cc.R); }
                    }
                    // Xa clears xend by g + R + P.Step, and the tag centre Xc is a further L + W /
                    // 2 out.
                    double Xa = xend + sgn * (g + R + P.Step), Xc = Xa + sgn * (L + W / 2);
                    var @out = new List<SkT>(ts);
                    // Sorting by anchor Y makes the top-to-bottom order of the rows follow that of
                    // the anchors.
                    if (ord == null) { G.StableSort(@out, (a, b) => a.Anchor.Y.CompareTo(b.Anchor.Y)); }
                    for (int i = 0; i < n; i++)
                    {
                        var t = @out[i];
                        // Rows are centred on Ym. For n = 4 the offsets are -1.5, -0.5, 0.5 and
                        // 1.5 pitches.
                        double Y = Ym + (i - (n - 1) / 2.0) * pitch;
                        // A single row within R of its anchor's Y rejects the whole candidate, not
                        // just that tag.
                        if (Math.Abs(Y - t.Anchor.Y) < R) { return null; }
                        result.Add(Make(t, new Pt(Xa + sgn * L, Y), new Pt(t.Anchor.X, Y), new Pt(Xc, Y), sgn, sn, P.Dir));
                    }
                }
                foreach (var t in result) { weight += Len(t) + 0.5 * G.Dist(t.Leader[0], t.Leader[1]); }
                return new Built { Tags = result, Cost = weight, P = P };
            }

            /// <summary>
            /// Finds chains of anchors lying roughly on a line, first horizontal ('h') and then
            /// vertical ('v'). Each id joins at most one returned row. Rows taken on the h pass
            /// remove their ids from the v pass. Each result pairs the axis with the ids, ordered
            /// along the axis.
            /// </summary>
            private List<KeyValuePair<char, List<string>>> FindRowsIn(List<string> ids, double band, double gap, int min)
            {
                List<Anc> pts = ids.ConvertAll(id => byId[id].Anchor);
                var used = new HashSet<string>(StringComparer.Ordinal);
                var found = new List<KeyValuePair<char, List<string>>>();
                foreach (char axis in new[] { 'h', 'v' })
                {
                    Func<Anc, double> along = axis == 'h' ? (Func<Anc, double>)(p => p.X) : (Func<Anc, double>)(p => p.Y);
                    Func<Anc, double> cross = axis == 'h' ? (Func<Anc, double>)(p => p.Y) : (Func<Anc, double>)(p => p.X);
                    // Every anchor is tried as the start of a chain, so chains built within one
                    // pass may overlap until they are filtered below.
                    var by = new List<Anc>(pts); G.StableSort(by, (p, q) => along(p).CompareTo(along(q)));
                    var chains = new List<List<Anc>>();
                    foreach (var s in by)
                    {
                        var row = new List<Anc> { s };
                        Anc end = s; double m = cross(s);
                        while (true)
                        {
                            // want is the running mean cross coordinate of the chain. For example,
                            // chain points at Y 10 and 12 give want 11, and the next point must
                            // lie within band * D of it.
                            double want = m / row.Count;
                            Anc nx = null;
                            foreach (var q in by)
                            {
                                double gx = along(q) - along(end);
                                // A successor must lie ahead by more than BendTolDeg * M and by at
                                // most gap * D. Among the points that qualify, the nearest one
                                // ahead is taken.
                                if (gx <= BendTolDeg * M || gx > gap * D || used.Contains(q.Id) || Math.Abs(cross(q) - want) > band * D) { continue; }
                                if (nx == null || gx < along(nx) - along(end)) { nx = q; }
                            }
                            if (nx == null) { break; }
                            row.Add(nx); end = nx; m += cross(nx);
                        }
                        if (row.Count >= min) { chains.Add(row); }
                    }
                    // Longer chains claim ids first. A shorter chain keeps only its unclaimed
                    // points and is dropped if fewer than min remain.
                    G.StableSort(chains, (a, b) => b.Count.CompareTo(a.Count));
                    foreach (var chain in chains)
                    {
                        var usable = chain.FindAll(p => !used.Contains(p.Id));
                        if (usable.Count < min) { continue; }
                        foreach (var p in usable) { used.Add(p.Id); }
                        found.Add(new KeyValuePair<char, List<string>>(axis, usable.ConvertAll(p => p.Id)));
                    }
                }
                return found;
            }

            /// <summary>
            /// Returns, for the crowns of Mm whose band overlaps the anchor's widened by R, how far
            /// they reach past the anchor: up, down, left and right. Values start at 0, so a
            /// direction with no overlapping crown, or only negative reach, gives 0. For example,
            /// anchor (0,0) and crown (3,1) with radius 2 give right 5 and left 0, since -1 loses
            /// to 0.
            /// </summary>
            private double[] ExitsOf(Anc a, Mass Mm)
            {
                double up = 0, dn = 0, left = 0, right = 0;
                foreach (var cr in Mm.Plants)
                {
                    if (Math.Abs(cr.X - a.X) < R + cr.R) { up = Math.Max(up, cr.Y + cr.R - a.Y); dn = Math.Max(dn, a.Y - cr.Y + cr.R); }
                    if (Math.Abs(cr.Y - a.Y) < R + cr.R) { right = Math.Max(right, cr.X + cr.R - a.X); left = Math.Max(left, a.X - cr.X + cr.R); }
                }
                return new[] { up, dn, left, right };
            }

            /// <summary>
            /// Builds a tag on row Y whose leader leans from (Xa, Ya) with slope ln, measured as X
            /// change per unit of Y. u is where that lean meets the row, and xc is the tag's edge
            /// at Xc + W / 2. If the landing u - xc is under MinLand, the result is null. Example:
            /// Xa 10, Ya 0, ln 0.5, Y 4 gives u 12; Xc 5 and W 4 give xc 7, a landing of 5. Points
            /// are mapped to world space through toW.
            /// </summary>
            private SkT ShelfTag(SkT t, double Xa, double Ya, double Y, double Xc, Func<double, double, Pt> toW, int sx, string dir, int idx, double ln)
            {
                double u = Xa + ln * (Y - Ya); double xc = Xc + W / 2;
                if (u - xc < MinLand) { return null; }
                var leadW = toW(u, Y); var bounce = toW(xc, Y); var tail = toW(Xc, Y);
                return new SkT { Id = t.Id, Code = t.Code, X = tail.X, Y = tail.Y,
                    Leader = new List<Pt> { bounce, leadW, new Pt(t.Anchor.X, t.Anchor.Y) },
                    Bend = leadW, Side = sx, Anchor = t.Anchor, Stack = idx, Dir = dir, Src = t.Src, Changed = true };
            }

            /// <summary>
            /// Returns up to 8 leader slopes (dx per dy, like ShelfTag's ln) that pass through
            /// angular gaps between the crowns of Mm. Each crown is seen from (Xa, Ya) as an
            /// azimuth interval az ± asin(R / len), measured from the +Y axis. Gaps are swept
            /// between atan(-0.85) and atan(BendTolDeg). Slopes nearest 0 come first.
            /// </summary>
            private List<double> GapLeans(Anc a, double Xa, double Ya, Mass Mm, Func<double, double, Pt> toW)
            {
                var crowd = new List<double[]>();
                var open = new List<double[]>();
                double steep = Math.Atan(-0.85); double flatest = Math.Atan(BendTolDeg);
                if (Mm != null)
                {
                    foreach (var q in Mm.Plants)
                    {
                        if (q.Id == a.Id) { continue; }
                        // Crowns that contain the anchor, or that are its own, are not obstacles.
                        // The same goes for crowns lying wholly at or below Ya.
                        if (G.Dist(q.X, q.Y, a.X, a.Y) < q.R) { continue; }
                        var A = toW(q.X, q.Y);
                        double dx = A.X - Xa, dy = A.Y - Ya;
                        double len = Math.Sqrt(dx * dx + dy * dy);
                        if (dy + q.R <= 0) { continue; }
                        double az = Math.Atan2(dx, dy);
                        // Math.Min keeps Asin in its domain when the viewpoint lies inside the
                        // crown, which gives a half-width of π/2.
                        double hw = Math.Asin(Math.Min(1, q.R / len));
                        crowd.Add(new[] { az - hw, az + hw });
                    }
                }
                G.StableSort(crowd, (u, v) => u[0].CompareTo(v[0]));
                double c2 = steep;
                foreach (var iv in crowd)
                {
                    // A crown starting past flatest after c2 has already passed flatest yields a
                    // negative-width gap, and the 0.001 check below drops it.
                    if (iv[0] > c2) { open.Add(new[] { c2, Math.Min(iv[0], flatest) }); }
                    c2 = Math.Max(c2, iv[1]);
                }
                if (c2 < flatest) { open.Add(new[] { c2, flatest }); }
                var r3 = new List<double>();
                foreach (var op in open)
                {
                    if (op[1] - op[0] < 0.001) { continue; }
                    double mid = (op[0] + op[1]) / 2;
                    // From each gap the slope 0 is taken when the gap spans it. Otherwise the end
                    // nearer 0 is taken, pulled inward by up to 0.02 rad. The midpoint is added
                    // too when it differs by more than 0.02 rad. Example: gap [-0.705, -0.201]
                    // gives -0.221 and the mid -0.453.
                    double flat = op[0] <= 0 && op[1] >= 0 ? 0 : (Math.Abs(op[0]) < Math.Abs(op[1]) ? op[0] + Math.Min(0.02, (op[1] - op[0]) / 2) : op[1] - Math.Min(0.02, (op[1] - op[0]) / 2));
                    r3.Add(Math.Tan(flat));
                    if (Math.Abs(mid - flat) > 0.02) { r3.Add(Math.Tan(mid)); }
                }
                r3 = r3.FindAll(v => v > -0.9 && v < 0.06);
                G.StableSort(r3, (u, v) =>
                {
                    int r4 = Math.Abs(u).CompareTo(Math.Abs(v));
                    return r4 == 0 ? u.CompareTo(v) : r4;
                });
                return r3.Count <= 8 ? r3 : r3.GetRange(0, 8);
            }

            /// <summary>
            /// Combs the unplaced ids into side stacks. The side whose crowns reach out less in
            /// total, as summed by ExitsOf, is tried first; a tie goes left first. Leftovers from
            /// the first side go to the second, and whatever is still left is added to miss.
            /// </summary>
            private void SideComb(List<string> ids, List<string> miss)
            {
                var ts = ids.FindAll(id => !IsPlaced(id));
                if (ts.Count == 0) { return; }
                // The mass is taken from the first unplaced anchor only, and it is used for every
                // id.
                Mass m = MassOf(byId[ts[0]].Anchor);
                double L0 = 0, R0 = 0;
                if (m != null)
                {
                    foreach (var id in ts) { var e = ExitsOf(byId[id].Anchor, m); L0 += e[2]; R0 += e[3]; }
                }
                int[] order = L0 <= R0 ? new[] { -1, 1 } : new[] { 1, -1 };
                foreach (int s in order)
                {
                    if (ts.Count == 0) { break; }
                    ts = CombSide(ts, s);
                }
                miss.AddRange(ts);
            }

            /// <summary>
            /// Places as many of ids as it can in one stack on side s, which is -1 for left and 1
            /// for right. On success the stack is recorded in stacks and its tags in placed, and
            /// the ids that did not fit are returned. ids must be non-empty, because sorted[0] is
            /// read; SideComb guarantees this.
            /// </summary>
            private List<string> CombSide(List<string> ids, int s)
            {
                var sorted = new List<string>(ids);
                G.StableSort(sorted, (p, q) => byId[p].Anchor.Y.CompareTo(byId[q].Anchor.Y));
                int n = sorted.Count; Mass m = MassOf(byId[sorted[0]].Anchor);
                double ex = s < 0 ? double.PositiveInfinity : double.NegativeInfinity;
                foreach (var id in sorted)
                {
                    var a = byId[id].Anchor;
                    // ex is the outermost reach on side s, taking each anchor's radius, R, or its
                    // own crown's radius, whichever is largest.
                    double cr = Math.Max(a.R, R);
                    if (m != null) { foreach (var q in m.Plants) { if (q.Id == id) { cr = Math.Max(cr, q.R); } } }
                    ex = s < 0 ? Math.Min(ex, a.X - cr) : Math.Max(ex, a.X + cr);
                }
                string dir = s < 0 ? "left" : "right";
                var fixedAll = new List<SkT>(fixedT); fixedAll.AddRange(placed);
                List<SkT> best = null; Gp bestGp = null;
                // Only the profiles in GP[0] are tried. The first one that fits every tag wins;
                // otherwise the attempt that placed the most tags wins.
                foreach (var gp in GP[0])
                {
                    double step = StackPitch(gp);
                    // minY holds the closest rows to the anchor Ys that keep at least one step
                    // between them.
                    double[] minY = Spaced(sorted.ConvertAll(id => byId[id].Anchor.Y), step);
                    for (int far = 0; far <= 12; far++)
                    {
                        if (Enough()) { break; }
                        // The column moves out in half-D steps, with up to 13 offsets, until all n
                        // tags fit or Enough() stops the search.
                        double Xa = ex + s * (g + far * 0.5 * D);
                        var got = new List<SkT>(); double have = double.NegativeInfinity;
                        for (int i = 0; i < n; i++)
                        {
                            var t = byId[sorted[i]];
                            // Each tag starts no higher than one step below the previous placed
                            // tag. It then slides down in 0.1 * D steps, 31 tries up to 3 * D,
                            // until Clear accepts it. The 1e-9 lets the last step survive
                            // rounding.
                            double Y = Math.Max(minY[i], have);
                            SkT slot = null;
                            for (double w = 0; w <= 3 * D + 1e-9 && slot == null; w += 0.1 * D)
                            {
                                double yy = Y + w;
                                var cand = Make(t, new Pt(Xa + s * L, yy), new Pt(Xa, yy), new Pt(Xa + s * (L + W / 2), yy), s, stacks.Count, dir);
                                if (Clear(cand, fixedAll, got, gp)) { slot = cand; }
                            }
                            if (slot != null) { got.Add(slot); have = slot.Y + step; }
                        }
                        if (best == null || got.Count > best.Count) { best = got; bestGp = gp; }
                        if (got.Count == n) { break; }
                    }
                    if (best != null && best.Count == n) { break; }
                }
                if (best == null || best.Count == 0) { return ids; }
                // Packed is true only for the profile named "tight".
                var r = new StackRec { Dir = dir, Side = s, N = best.Count, Packed = bestGp.Name == "tight", GpName = bestGp.Name };
                int at = stacks.Count;
                foreach (var t in best) { t.Stack = at; placed.Add(t); r.Ids.Add(t.Id); }
                stacks.Add(r);
                return ids.FindAll(id => !best.Exists(t => t.Id == id));
            }

            /// <summary>
            /// Returns n rows, each at least pitch apart, that stay close to the wanted values. It
            /// subtracts i * pitch, merges adjacent out-of-order values into weighted means (pool
            /// adjacent violators), then adds the pitch back. Example: want 0, 1, 5 with pitch 2
            /// gives 0, -1, 1; the first two pool to -0.5, so the output is -0.5, 1.5, 5.
            /// </summary>
            private static double[] Spaced(List<double> want, double pitch)
            {
                int n = want.Count;
                var v = new List<double>(); var w = new List<int>();
                for (int i = 0; i < n; i++)
                {
                    v.Add(want[i] - i * pitch); w.Add(1);
                    while (v.Count > 1 && v[v.Count - 2] > v[v.Count - 1])
                    {
                        int j = v.Count - 1;
                        v[j - 1] = (v[j - 1] * w[j - 1] + v[j] * w[j]) / (w[j - 1] + w[j]);
                        w[j - 1] += w[j]; v.RemoveAt(j); w.RemoveAt(j);
                    }
                }
                var outl = new double[n]; int q = 0;
                for (int i = 0; i < v.Count; i++) { for (int k = 0; k < w[i]; k++) { outl[q] = v[i] + q * pitch; q++; } }
                return outl;
            }

            /// <summary>
            /// Retries each unplaced id at capMul levels 2, 3 and then mul. It stops at the first
            /// level above mul, so a mul below 2 makes no attempt. The first SpotsNear candidate
            /// that Clear accepts is kept. capMul is restored after every id. The ids still
            /// unplaced are returned.
            /// </summary>
            private List<string> ReachFurther(List<string> still, double mul)
            {
                var give = new List<string>(); double keep = capMul;
                foreach (var id in still)
                {
                    if (IsPlaced(id)) { continue; }
                    var t = byId[id]; SkT got = null;
                    // The list is rebuilt for each id, so tags placed earlier in this loop are
                    // obstacles for later ones.
                    var allF = new List<SkT>(fixedT); allF.AddRange(placed);
                    foreach (double lvl in new[] { 2.0, 3.0, mul })
                    {
                        if (lvl > mul || got != null || Enough()) { break; }
                        capMul = lvl;
                        foreach (SkT cand in SpotsNear(t, 640))
                        {
                            Rearm(cand);
                            if (Clear(cand, allF, null, offPlants ? Tight : TightLoose)) { got = cand; break; }
                        }
                    }
                    capMul = keep;
                    if (got != null) { placed.Add(got); } else { give.Add(id); }
                }
                return give;
            }

            /// <summary>
            /// Sends each unplaced id whose target kind is "area" and whose id is listed by a mass
            /// in ms to Ring, grouped by that mass. Masses are handled in the order first seen.
            /// Only the ids that could not be grouped are returned; grouped ids are not reported
            /// back even if Ring gives up.
            /// </summary>
            private List<string> RingKnots(List<string> still)
            {
                if (still.Count == 0 || Enough()) { return still; }
                var unkept = new List<string>();
                var byMass = new Dictionary<Mass, List<string>>();
                var order = new List<Mass>();
                foreach (string id in still)
                {
                    SkT t = byId[id];
                    bool canRing = t.Src != null && t.Src.Target != null && t.Src.Target.Kind == "area";
                    Mass home = null;
                    if (canRing && t.Anchor != null) { foreach (var k in ms) { if (k.Ids.Contains(id)) { home = k; break; } } }
                    if (home == null || IsPlaced(id)) { unkept.Add(id); continue; }
                    if (!byMass.TryGetValue(home, out var lost)) { lost = new List<string>(); byMass[home] = lost; order.Add(home); }
                    lost.Add(id);
                }
                foreach (var Mm in order) { Ring(Mm, byMass[Mm]); }
                return unkept;
            }

            /// <summary>
            /// Re-lays every tag of the mass, whether already placed or fixed but not Kept,
            /// together with the lost ones, on slots round Mm.Box. There are colN rows on the left
            /// and right, and perSide cells beyond Y1 and beyond Y0. Nothing changes if there are
            /// fewer slots than tags or if the assignment throws.
            /// </summary>
            private void Ring(Mass Mm, List<string> lost)
            {
                var keptIn = new List<SkT>();
                foreach (var box in new[] { placed, fixedT })
                    foreach (var t in box)
                        if (t.Anchor != null && Mm.Ids.Contains(t.Id) && (t.Src == null || !t.Src.Kept)) { keptIn.Add(t); }
                var all = new List<SkT>(keptIn);
                foreach (string id in lost) { all.Add(byId[id]); }
                int n = all.Count;
                if (n == 0) { return; }
                var b = Mm.Box;
                double gap = g + 0.5 * D;
                double vp = H + Airy.Pitch * DG;
                double hp = L + W + Airy.Tag * DG + 0.2 * D;
                int perSide = Math.Max(0, (int)Math.Floor((b.X1 - b.X0) / hp));
                int want = Math.Max(4, n / 10);
                // colN fills the tags not covered by the 2 * perSide top and bottom cells, plus
                // want spares, split over two columns. Example: n = 10, perSide = 3 gives want 4
                // and colN = ceil(8 / 2) = 4, so 14 slots.
                int colN = Math.Max(1, (int)Math.Ceiling((n + want - 2.0 * perSide) / 2));
                var cand = new List<Pt[]>(); var dirOf = new List<int>();
                double ym = (b.Y0 + b.Y1) / 2, xm = (b.X0 + b.X1) / 2;
                foreach (int s in new[] { -1, 1 })
                {
                    double xa = s < 0 ? b.X0 - gap : b.X1 + gap;
                    for (int i = 0; i < colN; i++)
                    {
                        double Y = ym + (i - (colN - 1) / 2.0) * vp;
                        cand.Add(new[] { new Pt(xa + s * L, Y), new Pt(xa, Y), new Pt(xa + s * (L + W / 2), Y) });
                        dirOf.Add(s);
                    }
                }
                foreach (int sy in new[] { 1, -1 })
                {
                    double ya = sy > 0 ? b.Y1 + gap + H / 2 : b.Y0 - gap - H / 2;
                    for (int k = 0; k < perSide; k++)
                    {
                        double c0 = b.X0 + k * hp, c1 = c0 + hp;
                        // A top or bottom cell left of the box centre points its tag left,
                        // otherwise right. Its bend point starts 0.1 * D inside the cell edge
                        // opposite that direction.
                        int s = ((c0 + c1) / 2 < xm) ? -1 : 1;
                        double cxa = s < 0 ? c1 - 0.1 * D : c0 + 0.1 * D;
                        cand.Add(new[] { new Pt(cxa + s * L, ya), new Pt(cxa, ya), new Pt(cxa + s * (L + W / 2), ya) });
                        dirOf.Add(s);
                    }
                }
                int m = cand.Count;
                if (m < n) { return; }
                var cost = new double[n, m];
                for (int i = 0; i < n; i++)
                {
                    var an = all[i].Anchor; Pt car = new Pt(an.X, an.Y);
                    for (int j = 0; j < m; j++)
                    {
                        Pt w = cand[j][2];
                        var tb = new BoxD { X0 = w.X - W / 2, X1 = w.X + W / 2, Y0 = w.Y - H / 2, Y1 = w.Y + H / 2 };
                        // A slot costs the distance from the anchor to its bend point. It costs
                        // 1e12 when the straight leader would run through that slot's own tag box.
                        cost[i, j] = SegBox(car, cand[j][1], tb) ? 1e12 : G.Dist(an.X, an.Y, cand[j][1].X, cand[j][1].Y);
                    }
                }
                int[] sel;
                try { sel = TidyMatch.Assign(cost, n, m); }
                catch { return; }
                var rung = new List<SkT>();
                for (int i = 0; i < n; i++)
                {
                    var t = all[i]; var c = cand[sel[i]]; var an = t.Anchor;
                    rung.Add(new SkT { Id = t.Id, Code = t.Code, X = c[2].X, Y = c[2].Y,
                        Leader = new List<Pt> { c[0], c[1], new Pt(an.X, an.Y) }, Bend = c[1],
                        Side = dirOf[sel[i]], Anchor = an, Stack = -1, Dir = "ring", Src = t.Src, Changed = true });
                }
                // The old copies are removed only after the assignment has succeeded, so a failed
                // solve leaves the layout as it was.
                foreach (var t in keptIn) { placed.Remove(t); fixedT.Remove(t); }
                // others includes the new ring tags, so they are checked against one another as
                // well; TouchesTag skips a tag's own Id.
                var others = new List<SkT>(fixedT); others.AddRange(placed); others.AddRange(rung);
                int snug = 0;
                foreach (var t in rung)
                {
                    // Left is set on contact with another tag, or when MostCovered exceeds 0.15.
                    t.Left = TouchesTag(t, others) || MostCovered(c, BubOf(t), t.Id) > 0.15 + 1e-9;
                    if (t.Left) { snug++; }
                    t.Outside = Breaks(t) > 0;
                    placed.Add(t);
                }
                Dbg("ring: " + n + " tags round the knot (" + lost.Count + " had no room), " + m + " spots, " + snug + " touching another");
            }

            /// <summary>
            /// Reports whether nt conflicts with any tag in others that has a different Id.
            /// Conflicts are overlapping bubbles, a leader crossing the other tag's box, crossing
            /// leaders, or a leader's last point strictly inside the other tag's box. Tags whose
            /// bounding boxes are more than reach apart are skipped without further tests.
            /// </summary>
            private bool TouchesTag(SkT nt, List<SkT> others)
            {
                var tb = BubOf(nt); BoxD tagP = Box(nt, 0);
                List<Pt> lp = nt.Leader;
                BoxD ns = BBoxOf(nt);
                Pt end = lp[lp.Count - 1];
                double reach = 2 * c.Ch + LineEps(c);
                foreach (SkT o in others)
                {
                    if (o.Id == nt.Id) { continue; }
                    BoxD os = BBoxOf(o);
                    if (os.X0 > ns.X1 + reach || os.X1 < ns.X0 - reach || os.Y0 > ns.Y1 + reach || os.Y1 < ns.Y0 - reach) { continue; }
                    if (G.GapBub(tb, BubOf(o)) < -1e-9) { return true; }
                    BoxD labP = Box(o, 0);
                    for (int i = 0; i + 1 < lp.Count; i++)
                    {
                        if (SegBox(lp[i], lp[i + 1], labP)) { return true; }
                        for (int k = 0; k + 1 < o.Leader.Count; k++)
                            if (o.Stack >= 0 && o.Stack == nt.Stack ? G.SegsCross(lp[i], lp[i + 1], o.Leader[k], o.Leader[k + 1])
                                : LeadersMeet(c, lp[i], lp[i + 1], i + 2 == lp.Count, o.Leader[k], o.Leader[k + 1], k + 2 == o.Leader.Count)) { return true; }
                    }
                    for (int k = 0; k + 1 < o.Leader.Count; k++) { if (SegBox(o.Leader[k], o.Leader[k + 1], tagP)) { return true; } }
                    Pt oEnd = o.Leader[o.Leader.Count - 1];
                    if (oEnd.X > tagP.X0 && oEnd.X < tagP.X1 && oEnd.Y > tagP.Y0 && oEnd.Y < tagP.Y1) { return true; }
                    if (end.X > labP.X0 && end.X < labP.X1 && end.Y > labP.Y0 && end.Y < labP.Y1) { return true; }
                }
                return false;
            }

            /// <summary>
            /// A linear scan by Id, so each call costs one pass over placed.
            /// </summary>
            private bool IsPlaced(string id)
            {
                foreach (var t in placed) { if (t.Id == id) { return true; } }
                return false;
            }

            /// <summary>
            /// True only when offPlants is set and the profile either has Plants off or a positive
            /// Touch.
            /// </summary>
            private bool CrossMark(Gp gp) { return offPlants && (!gp.Plants || gp.Touch > 0); }
        }
    }
}
