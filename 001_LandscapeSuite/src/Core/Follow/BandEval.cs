using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Follow
{
    // Scores a complete assignment of end designs to a run graph; on a keep pass it also records the
    // runs and the pieces they are cut into.
    public sealed class BandEval
    {
        private readonly BandGraph G;
        private readonly BandSpec S;
        /// <summary>
        /// Leg count; every per-end array has 2*nL slots indexed 2*leg+side, so slot&gt;&gt;1 gives
        /// the leg and slot&amp;1 the side.
        /// </summary>
        private readonly int nL;
        /// <summary>
        /// Per-leg lengths, then per end-slot length adjustment, adjustment h and strength sh, all
        /// refilled at the start of each Eval.
        /// </summary>
        private readonly double[] len, adj, h, sh;
        /// <summary>
        /// isArc is per leg and fixed; soft is per end-slot; arcOff and seen are per leg and reset
        /// on each Eval.
        /// </summary>
        private readonly bool[] isArc, soft, arcOff, seen;
        /// <summary>
        /// link holds, per end-slot, the end-slot it joins or -1; chainLeg and chainIn hold the
        /// legs of the run being walked and the side each is entered at, sized nL+1 so the m &lt;=
        /// nL guard keeps writes in range.
        /// </summary>
        private readonly int[] link, chainLeg, chainIn;
        private readonly BandEnd[] eff;        // per end-slot: design as currently assigned
        /// <summary>
        /// Piece length P and joint width J, used by every set-out formula below.
        /// </summary>
        private readonly double P, J;

        // ---- scratch ----
        private int nz, na;
        /// <summary>
        /// Per zone: first and last original piece index covered and the number of equal pieces it
        /// is re-cut into; capacity is 64, and further zones or arcs are not recorded.
        /// </summary>
        private readonly int[] zi0 = new int[64], zi1 = new int[64], zk = new int[64];
        /// <summary>
        /// Per zone: target piece length, start position along the run and total length from first
        /// piece start to last piece end.
        /// </summary>
        private readonly double[] zr = new double[64], zz0 = new double[64], zZ = new double[64];
        /// <summary>
        /// Each arc span along the run, with the zone it was recorded against in arcZ.
        /// </summary>
        private readonly double[] arcA = new double[64], arcB = new double[64];
        private readonly int[] arcZ = new int[64];
        /// <summary>
        /// Piece start and end positions and kinds of the run being materialised on a keep pass.
        /// </summary>
        private readonly List<double> sa = new List<double>(), sb = new List<double>();
        private readonly List<BandPieceKind> kinds = new List<BandPieceKind>();

        public BandEval(BandGraph g, BandSpec s)
        {
            G = g; S = s; nL = g.Legs.Count; P = s.P; J = s.J;
            len = g.Legs.Select(l => l.Len).ToArray();
            isArc = g.Legs.Select(l => l.Arc).ToArray();
            // Arrays are allocated once per graph and reused by every Eval call, so calls on one
            // instance must not overlap.
            adj = new double[2 * nL]; h = new double[2 * nL]; sh = new double[2 * nL];
            soft = new bool[2 * nL]; link = new int[2 * nL];
            eff = new BandEnd[2 * nL];
            arcOff = new bool[nL]; seen = new bool[nL];
            chainLeg = new int[nL + 1]; chainIn = new int[nL + 1];
        }

        /// <summary>
        /// Design assigned to end-slot x by the most recent Eval.
        /// </summary>
        public BandEnd End(int x) { return eff[x]; }

        public BandScore Eval(int[] choice, bool keep)
        {
            var sc = new BandScore(); Eval(choice, keep, sc); return sc;
        }

        /// <summary>
        /// Cost of an assignment. With keep set, the runs and their pieces are recorded in the score.
        /// </summary>
        public double Eval(int[] choice, bool keep, BandScore sc, bool[] mask = null)
        {
            // In reference mode adjustments come from RefAdj and h and strength are zero, so
            // set-outs see only length, soft flags and links.
            bool reference = G.Reference;
            // Every end starts from its graph default and unlinked; chosen options then override.
            for (int p = 0; p < 2 * nL; p++)
            {
                var e = G.Defaults[p]; eff[p] = e;
                adj[p] = reference ? e.RefAdj : e.Adj; h[p] = reference ? 0 : e.H;
                sh[p] = reference ? 0 : e.S; soft[p] = e.Soft; link[p] = -1;
            }
            // Legs outside the mask are pre-marked seen, so no run starts at or walks into them.
            for (int l = 0; l < nL; l++) { arcOff[l] = false; seen[l] = mask != null && !mask[l]; }
            // With a mask, mitres and curve decisions are not counted at all; only runs over the
            // unmasked legs contribute.
            int mitres = mask != null ? 0 : G.FaceMitres, cp = 0;
            // choice[d] indexes dec.Options, so choice needs one entry per decision; a later
            // decision overwrites ends set by an earlier one.
            for (int d = 0; d < G.Decisions.Count; d++)
            {
                var dec = G.Decisions[d]; var o = dec.Options[choice[d]];
                if (mask == null) mitres += o.Mitres;
                // An option cut into arc pieces switches off its leg; the leg then joins no run
                // and its graph links are dropped below.
                if (o.ArcPieces) arcOff[dec.Leg] = true;
                for (int k = 0; k < o.Ends.Count; k++)
                {
                    var e = o.Ends[k]; int x = e.LegEnd;
                    eff[x] = e; adj[x] = reference ? e.RefAdj : e.Adj; h[x] = reference ? 0 : e.H;
                    sh[x] = reference ? 0 : e.S; soft[x] = e.Soft;
                }
                for (int k = 0; k < o.Links.Count; k++)
                {
                    int[] lk = o.Links[k]; link[lk[0]] = lk[1]; link[lk[1]] = lk[0];
                }
            }
            // Graph links are applied after option links and overwrite any option link on the same
            // end; links touching a switched-off arc leg are skipped.
            for (int k = 0; k < G.Links.Count; k++)
            {
                var u = G.Links[k];
                if (u.ArcA >= 0 && arcOff[u.ArcA]) continue;
                if (u.ArcB >= 0 && arcOff[u.ArcB]) continue;
                link[u.A] = u.B; link[u.B] = u.A;
            }
            int sq = 0, sliv = 0, pieces = 0, tap = 0;
            var runs = keep ? new List<BandRun>() : null;
            // Curve decisions: a switched-off arc is priced as corner pieces, otherwise in
            // reference mode as tapered pieces, one per P+J of leg length, e.g. 1500/(600+10)
            // rounds up to 3.
            for (int d = 0; d < G.Decisions.Count; d++)
            {
                var dec = G.Decisions[d];
                if (dec.Kind != BandDecisionKind.Curve || mask != null) continue;
                double r = len[dec.Leg];
                if (arcOff[dec.Leg]) cp += BandSearch.CornerPieces(G, S, dec.Leg);
                else if (reference) tap += (int)Math.Ceiling(r / (P + J));
            }
            for (int start = 0; start < nL; start++)
            {
                if (seen[start]) continue;
                if (isArc[start] && arcOff[start]) { seen[start] = true; continue; }
                double R;
                int leg2 = start, inn2 = 0;
                // Walk back from the start leg's side-0 end to the head of its run; the guard
                // stops a closed loop, and stopping at start or a seen leg keeps the head inside
                // the loop.
                for (int guard = 0; link[2 * leg2 + inn2] >= 0 && guard++ < 4 * nL + 4; )
                {
                    int pk = link[2 * leg2 + inn2], pl = pk >> 1, pin = pk & 1;
                    if (pl == start || seen[pl]) break;
                    // The neighbour is entered on the side opposite the one linked back to us.
                    leg2 = pl; inn2 = 1 - pin;
                }
                // Walk forward from the head, leaving each leg by the side opposite its entry and
                // entering the next leg at the linked side, summing leg lengths into Bk.
                int L0 = leg2, In0 = inn2, m = 0; double Bk = 0;
                for (int guard = 0; guard++ < 4 * nL + 4 && m <= nL; )
                {
                    seen[L0] = true; chainLeg[m] = L0; chainIn[m] = In0; m++; Bk += len[L0];
                    int o = 1 - In0; int kk = link[2 * L0 + o];
                    if (kk < 0) break;
                    L0 = kk >> 1; In0 = kk & 1;
                    // Stopping at a seen leg closes a loop without walking any leg twice.
                    if (seen[L0]) break;
                }
                // p0 is the entry end-slot of the first leg and p1 the exit end-slot of the last;
                // for one leg entered at side 0 these are 2*leg and 2*leg+1.
                int p0 = 2 * chainLeg[0] + chainIn[0], p1 = 2 * chainLeg[m - 1] + (1 - chainIn[m - 1]);
                double a0 = adj[p0];
                // Run length is the chained leg lengths plus both end adjustments, e.g. 1000+500
                // with adjustments 20 and -10 gives 1510.
                R = Bk + a0 + adj[p1];
                bool s0 = soft[p0], s1 = soft[p1];
                BandRun run = null;
                if (keep)
                {
                    run = new BandRun { Id = runs.Count, R = R, Soft0 = s0, Soft1 = s1, H0 = h[p0], H1 = h[p1],
                        LegEnd0 = p0, LegEnd1 = p1, End0 = eff[p0], End1 = eff[p1] };
                    // Leg offsets start at a0, so they share the coordinate system of the piece
                    // spans.
                    double on = a0;
                    for (int k = 0; k < m; k++)
                    {
                        run.Legs.Add(chainLeg[k]); run.Back.Add(chainIn[k] == 1);
                        run.LegFrom.Add(on); on += len[chainLeg[k]];
                    }
                    runs.Add(run);
                }
                // Reference runs use the simple set-out and skip the needle and curve checks.
                if (reference)
                {
                    RefSetOut(R, s0, s1, run, ref sq, ref sliv, ref pieces);
                    continue;
                }
                double h0 = h[p0], h1 = h[p1], cs0 = sh[p0], cs1 = sh[p1];
                // A forced set-out and a sliver each add one sliver to the cost.
                SetOut(R, s0, s1, h0, h1, cs0, cs1, out int whole, out double c0, out double c1, out bool sliver, out bool forced);
                if (forced) sliv++;
                if (sliver) sliv++;
                // lb and lnb record that the first or last piece fails the needle check, so the
                // kept kinds can mark it.
                bool lb = false, lnb = false;
                if (!sliver)
                {
                    // op means the run is one piece; the first piece is then the whole run,
                    // otherwise the start cut or, with no start cut, a whole piece.
                    bool op = whole == 0 && c1 <= 0;
                    double lp1 = op ? R : (c0 > 0 ? c0 : P);
                    // When the set-out was forced and the first piece is the single piece or a
                    // start cut under P/3 after its strength, the forced sliver already covers it
                    // and the needle check is skipped.
                    if (!(forced && (op || (c0 > 0 && c0 - sh[p0] < P / 3 - 1e-6)))
                        && BandNeedle.Breaks1D(lp1, true, h[p0], sh[p0], eff[p0].HasApex,
                            op, h[p1], sh[p1], eff[p1].HasApex)) { sliv++; lb = true; }
                    if (!op)
                    {
                        // The same check for the last piece, which is only separate from the first
                        // when the run has more than one piece.
                        double lp1e = c1 > 0 ? c1 : P;
                        if (!(forced && c1 > 0 && c1 - sh[p1] < P / 3 - 1e-6)
                            && BandNeedle.Breaks1D(lp1e, false, 0, 0, false, true, h[p1], sh[p1],
                                eff[p1].HasApex)) { sliv++; lnb = true; }
                    }
                }
                // Count gives base piece and square-cut totals that the curve zones then adjust.
                Count(R, whole, c0, c1, sliver, s0, s1, h0, h1, out int cPieces, out int cSq);
                sq += cSq;
                // Zones are rebuilt per run; Touch is called in leg order, so positions rise and
                // adjacent zones can merge.
                nz = 0; na = 0;
                double on0 = a0;
                for (int k = 0; k < m; k++)
                {
                    int leg = chainLeg[k];
                    if (isArc[leg]) Touch(R, whole, c0, c1, sliver, cPieces, on0, on0 + len[leg], G.Legs[leg].R, G.WOf(leg));
                    on0 += len[leg];
                }
                // Each zone replaces its zi1-zi0+1 covered pieces with zk equal ones; those
                // touching an arc count as tapered, the rest as square, and square cuts among
                // replaced pieces are taken back. E.g. two covered pieces, one square, re-cut into
                // three with two on the arc: pieces +1, tap +2, sq +1-1.
                for (int z = 0; z < nz; z++)
                {
                    int onc = OnCurve(z, -1);
                    cPieces += zk[z] - (zi1[z] - zi0[z] + 1);
                    tap += onc;
                    sq += zk[z] - onc;
                    for (int i = zi0[z]; i <= zi1[z]; i++)
                        if (KindAt(R, whole, c0, c1, sliver, s0, s1, h0, h1, i) == BandPieceKind.SquareCut) sq--;
                }
                pieces += cPieces;
                if (keep)
                {
                    run.Whole = whole; run.Cut0 = c0; run.Cut1 = c1;
                    // Spans must lay pieces out exactly as PieceAt and KindAt do, since zone
                    // indices from Touch index into sa, sb and kinds.
                    Spans(R, whole, c0, c1, sliver, s0, s1, h0, h1);
                    if (forced && kinds.Count > 0) // least bad sliver: ragged next to its joint
                    {
                        if (c0 > 0 && c0 - sh[p0] < P / 3 - 1e-6) kinds[0] = BandPieceKind.Sliver;
                        if (c1 > 0 && c1 - sh[p1] < P / 3 - 1e-6) kinds[kinds.Count - 1] = BandPieceKind.Sliver;
                        if (kinds.Count == 1 && R - sh[p0] - sh[p1] < P / 3 - 1e-6) kinds[0] = BandPieceKind.Sliver;
                    }
                    if (lb && kinds.Count > 0) kinds[0] = BandPieceKind.Sliver;
                    if (lnb && kinds.Count > 0) kinds[kinds.Count - 1] = BandPieceKind.Sliver;
                    // Zones are split last first so removing and inserting pieces does not shift
                    // the indices of zones not yet split.
                    for (int i = nz - 1; i >= 0; i--) // corner-piece splits of touching curve builds
                    {
                        int iA = zi0[i], iB = zi1[i], cnt = zk[i]; double st = sa[iA];
                        // The zone's extent is divided into cnt equal pieces with cnt-1 joints,
                        // e.g. 0 to 1210 with cnt 2 and J 10 gives 600 each, starting at 0 and
                        // 610.
                        double newLen = (sb[iB] - st - (cnt - 1) * J) / cnt;
                        sa.RemoveRange(iA, iB - iA + 1); sb.RemoveRange(iA, iB - iA + 1);
                        kinds.RemoveRange(iA, iB - iA + 1);
                        for (int c = 0; c < cnt; c++)
                        {
                            double a = st + c * (newLen + J);
                            sa.Insert(iA + c, a); sb.Insert(iA + c, a + newLen);
                            // The same overlap test as the counting pass labels each new piece
                            // CornerPiece when it overlaps an arc of this zone.
                            kinds.Insert(iA + c, OnCurve(i, c) > 0 ? BandPieceKind.CornerPiece : BandPieceKind.SquareCut);
                        }
                    }
                    for (int i = 0; i < sa.Count; i++) run.Spans.Add(new[] { sa[i], sb[i] });
                    run.Kinds.AddRange(kinds);
                }
            }
            // Tapered pieces are added here only in reference mode; elsewhere curve zones already
            // counted them in cPieces.
            pieces += cp + (reference ? tap : 0);
            var w = S.Weights;
            double cost = sq * w.SquareCut + mitres * w.MitreCut + tap * w.Tapered
                + cp * w.CornerPiece + sliv * w.Sliver;
            sc.Square = sq; sc.Mitres = mitres; sc.Tapered = tap; sc.Corner = cp;
            sc.Slivers = sliv; sc.Pieces = pieces; sc.Cost = cost;
            // On keep passes the score gets its own copy of choice; otherwise an existing array of
            // matching length is reused and overwritten.
            sc.Choice = keep || sc.Choice == null || sc.Choice.Length != choice.Length
                ? (int[])choice.Clone() : sc.Choice;
            if (!keep) Array.Copy(choice, sc.Choice, choice.Length);
            // Runs is null unless keep is set.
            sc.Runs = runs;
            return cost;
        }

        /// <summary>Reference set-out of one run: whole pieces plus at most one cut at each end; a run
        /// shorter than a third of a piece is a single sliver.</summary>
        private void RefSetOut(double R, bool s0, bool s1, BandRun run, ref int sq, ref int sliv, ref int pieces)
        {
            // Most whole pieces that fit with joints between: P 600, J 10, R 1500 gives
            // floor(1510/610) = 2, leaving rem = 1500-1200-10 = 290.
            int whole = (int)Math.Floor((R + J) / (P + J));
            double rem = R - whole * P - (whole - 1) * J, c0 = 0, c1 = 0;
            if (R < P / 3)
            {
                sliv++; pieces++;
                if (run != null) { run.Spans.Add(new[] { 0d, Math.Max(0, R) }); run.Kinds.Add(BandPieceKind.Sliver); }
                return;
            }
            // ns counts soft ends; with one soft end the remainder becomes a single cut there,
            // otherwise it is split into two equal end cuts.
            int ns = (s0 ? 1 : 0) + (s1 ? 1 : 0);
            // A remainder no wider than a joint (plus .1) needs no cuts.
            if (rem > J + .1)
            {
                if (ns == 1)
                {
                    double c = rem - J;
                    if (c < P / 3)
                    {
                        // A cut under P/3 instead gives up one whole piece and splits into two
                        // equal cuts, e.g. c 150 gives (150+600)/2 = 375 at each end; the cut at
                        // the non-soft end is counted square.
                        whole--; c0 = c1 = (c + P) / 2; sq++;
                    }
                    else if (s0) c0 = c; else c1 = c;
                }
                else
                {
                    double c = (rem - 2 * J) / 2;
                    // With rem 290: c = 135 < 200, so one whole is dropped and c becomes 135+305 =
                    // 440, giving 440, 600, 440 with two joints, summing to 1500.
                    if (c < P / 3) { whole--; c += (P + J) / 2; }
                    c0 = c1 = c; if (ns == 0) sq += 2;
                }
            }
            else whole = Math.Max(whole, 0);
            // whole may be -1 here after a drop from zero, so the count still comes to the one
            // piece laid below.
            pieces += whole + (c0 > 0 ? 1 : 0) + (c1 > 0 ? 1 : 0);
            if (run == null) return;
            run.Whole = whole; run.Cut0 = c0; run.Cut1 = c1;
            // A negative whole or end cuts that overlap mean a single piece, e.g. R 300: whole 0,
            // c 145 becomes 450 and whole -1.
            if (whole < 0 || (whole == 0 && c0 + c1 + J > R + .5))
            {
                run.Spans.Add(new[] { 0d, R }); run.Kinds.Add(s0 || s1 ? BandPieceKind.MitreCut : BandPieceKind.SquareCut);
                return;
            }
            double at = 0;
            if (c0 > 0) { run.Spans.Add(new[] { at, at + c0 }); run.Kinds.Add(s0 ? BandPieceKind.MitreCut : BandPieceKind.SquareCut); at += c0 + J; }
            for (int i = 0; i < whole; i++) { run.Spans.Add(new[] { at, at + P }); run.Kinds.Add(BandPieceKind.Whole); at += P + J; }
            if (c1 > 0) { run.Spans.Add(new[] { R - c1, R }); run.Kinds.Add(s1 ? BandPieceKind.MitreCut : BandPieceKind.SquareCut); }
        }

        /// <summary>Set-out of one run without end strengths.</summary>
        public void SetOut(double R, bool s0, bool s1, double h0, double h1, out int whole, out double c0, out double c1, out bool sliver)
            => SetOut(R, s0, s1, h0, h1, 0, 0, out whole, out c0, out c1, out sliver, out _);
        /// <summary>Set-out of one run with end strengths: whole pieces and a cut at each end within
        /// tolerance; forced is set when no set-out met the tolerances.</summary>
        public void SetOut(double R, bool s0, bool s1, double h0, double h1, double S0, double S1,
            out int whole, out double c0, out double c1, out bool sliver, out bool forced)
        {
            whole = 0; c0 = c1 = 0; sliver = false; forced = false;
            // Runs of .5 or less get no pieces.
            if (R <= .5) return;
            if (R < P / 3) { sliver = true; c0 = R; return; }
            // nat0 and nat1 mark ends that need a cut piece: soft, or with an adjustment or
            // strength.
            bool nat0 = s0 || h0 > .01 || S0 > .01, nat1 = s1 || h1 > .01 || S1 > .01;
            // A run that fits in one piece after the larger adjustment, and keeps at least P/3
            // after both strengths, is laid as one piece.
            if (R <= P - Math.Max(h0, h1) + 1e-6 && R - S0 - S1 >= P / 3 - 1e-6)
            {
                // Exactly P with plain ends is a whole piece; otherwise the single piece is
                // recorded as the start cut c0.
                if (Math.Abs(R - P) < .01 && !nat0 && !nat1) { whole = 1; return; }
                if (R <= P - Math.Max(h0, h1) - .01 || nat0 || nat1) { c0 = R; return; }
            }
            // Try from the most whole pieces downward and take the first layout Ok accepts.
            int n0 = (int)Math.Floor((R + J) / (P + J));
            for (int kk = n0; kk >= 0; kk--)
            {
                // rem is the length left for end cuts including their joints; for kk 0 it is R+J.
                double rem = R - kk * P - (kk - 1) * J;
                // An exact fit needs no cuts but is taken only when neither end needs one;
                // otherwise fewer wholes are tried.
                if (kk >= 1 && rem <= J + .1 && !nat0 && !nat1) { whole = kk; return; }
                if (rem <= J + .1) continue;
                // With exactly one soft end, first try the whole remainder as one cut at that end.
                if ((s0 ? 1 : 0) + (s1 ? 1 : 0) == 1 && kk >= 1)
                {
                    double cc = rem - J, v0 = s0 ? cc : 0, v1 = s1 ? cc : 0;
                    if (Ok(v0, v1, h0, h1, S0, S1, nat0, nat1)) { whole = kk; c0 = v0; c1 = v1; return; }
                }
                double e0 = (rem - 2 * J) / 2;
                if (Ok(e0, e0, h0, h1, S0, S1, nat0, nat1)) { whole = kk; c0 = c1 = e0; return; }
                // Unequal shares: shift the end cuts to balance differing adjustments or strengths.
                if (Math.Abs(h0 - h1) > .5 || Math.Abs(S0 - S1) > .5)
                {
                    // These shares make cut plus adjustment equal at both ends (a0+h0 = a1+h1);
                    // the next pair makes cut minus strength equal.
                    double a0 = (rem - 2 * J - h0 + h1) / 2, a1 = (rem - 2 * J + h0 - h1) / 2;
                    if (Ok(a0, a1, h0, h1, S0, S1, nat0, nat1)) { whole = kk; c0 = a0; c1 = a1; return; }
                    a0 = (rem - 2 * J + S0 - S1) / 2; a1 = (rem - 2 * J - S0 + S1) / 2;
                    if (Ok(a0, a1, h0, h1, S0, S1, nat0, nat1)) { whole = kk; c0 = a0; c1 = a1; return; }
                }
            }
            // If no layout meets the strengths, retry without them; a layout found that way is
            // kept but marked forced.
            if (S0 > .01 || S1 > .01)
            {
                SetOut(R, s0, s1, h0, h1, 0, 0, out whole, out c0, out c1, out sliver, out forced);
                if (!forced) { forced = true; return; }
            }
            // Last resort: equal end cuts from the maximal whole count, giving up one whole when a
            // cut is under P/3; a negative count leaves a single start cut.
            forced = true;
            int n9 = (int)Math.Floor((R + J) / (P + J));
            double c9 = (R - n9 * P - (n9 - 1) * J - 2 * J) / 2;
            if (c9 < P / 3) { n9--; c9 += (P + J) / 2; }
            if (n9 < 0) { c0 = R; return; }
            whole = n9; c0 = c9; c1 = c9;
        }

        // Whether the end cuts a and b are within tolerance given the end adjustments and strengths.
        private bool Ok(double a, double b, double h0, double h1, double S0, double S1, bool need0, bool need1)
        {
            // A needed end must have a cut; otherwise a zero cut means no cut and is allowed.
            if (need0 && a <= 0) return false;
            if (need1 && b <= 0) return false;
            // A present cut must be at least P/3, fit in a piece with its adjustment, and keep P/3
            // after its strength, each within 1e-6.
            if (a > 0 && (a < P / 3 - 1e-6 || a + h0 > P + 1e-6 || a - S0 < P / 3 - 1e-6)) return false;
            if (b > 0 && (b < P / 3 - 1e-6 || b + h1 > P + 1e-6 || b - S1 < P / 3 - 1e-6)) return false;
            return true;
        }

        /// <summary>
        /// Counts SquareCut entries in the current kinds list; s0 and s1 do not affect the result.
        /// </summary>
        private int SquareCuts(bool s0, bool s1)
        {
            int n = 0;
            for (int i = 0; i < kinds.Count; i++) if (kinds[i] == BandPieceKind.SquareCut) n++;
            return n;
        }

        /// <summary>Materialise the piece boundaries of a run into sa/sb/kinds (kept pass).</summary>
        private void Spans(double R, int whole, double c0, double c1, bool sl, bool s0, bool s1, double h0, double h1)
        {
            sa.Clear(); sb.Clear(); kinds.Clear();
            if (R <= .5) return;
            if (sl)
            {
                Add(0, R); kinds.Add(BandPieceKind.Sliver); return;
            }
            // A run with no whole and no end cut is one piece: mitre if either end is soft, square
            // if it is a cut, whole otherwise.
            if (whole == 0 && c1 <= 0)
            {
                Add(0, R); kinds.Add(s0 || s1 ? BandPieceKind.MitreCut : c0 > 0 ? BandPieceKind.SquareCut : BandPieceKind.Whole);
                return;
            }
            double at = 0;
            if (c0 > 0) { Add(at, at + c0); kinds.Add(s0 ? BandPieceKind.MitreCut : BandPieceKind.SquareCut); at += c0 + J; }
            for (int i = 0; i < whole; i++)
            {
                // A whole piece at an end without a cut is labelled SquareCut when that end is
                // soft or adjusted; KindAt and Count apply the same rule.
                bool rc = i == whole - 1 && c1 <= 0, lc = i == 0 && c0 <= 0;
                Add(at, at + P);
                kinds.Add(lc && (s0 || h0 > .01) || rc && (s1 || h1 > .01) ? BandPieceKind.SquareCut : BandPieceKind.Whole);
                at += P + J;
            }
            if (c1 > 0) { Add(R - c1, R); kinds.Add(s1 ? BandPieceKind.MitreCut : BandPieceKind.SquareCut); }
        }

        /// <summary>Kind of piece i of a run, without materialising its spans.</summary>
        private static BandPieceKind KindAt(double R, int whole, double c0, double c1, bool sl, bool s0, bool s1, double h0, double h1, int i)
        {
            if (sl) return BandPieceKind.Sliver;
            if (whole == 0 && c1 <= 0) return (s0 || s1) ? BandPieceKind.MitreCut : (c0 > 0 ? BandPieceKind.SquareCut : BandPieceKind.Whole);
            // Layout: piece 0 is the start cut when c0 > 0, then the whole pieces, then the end
            // cut; any index past the wholes is taken as the end cut.
            int ic = c0 > 0 ? 1 : 0;
            if (c0 > 0 && i == 0) return s0 ? BandPieceKind.MitreCut : BandPieceKind.SquareCut;
            if (i - ic < whole)
            {
                int w = i - ic;
                bool lc = w == 0 && c0 <= 0, rc = w == whole - 1 && c1 <= 0;
                return lc && (s0 || h0 > .01) || rc && (s1 || h1 > .01) ? BandPieceKind.SquareCut : BandPieceKind.Whole;
            }
            return s1 ? BandPieceKind.MitreCut : BandPieceKind.SquareCut;
        }
        private static void Count(double R, int whole, double c0, double c1, bool sl, bool s0, bool s1, double h0, double h1, out int pieces, out int square)
        {
            pieces = 0; square = 0;
            if (R <= .5) return;
            if (sl) { pieces = 1; return; }
            if (whole == 0 && c1 <= 0)
            {
                pieces = 1; if (!(s0 || s1) && c0 > 0) square = 1; return;
            }
            if (c0 > 0) { pieces++; if (!s0) square++; }
            if (c1 > 0) { pieces++; if (!s1) square++; }
            pieces += whole;
            if (whole > 0)
            {
                if (c0 <= 0 && (s0 || h0 > .01)) square++;
                // A single whole piece needing a square end on both sides is counted once.
                if (c1 <= 0 && (s1 || h1 > .01) && !(whole == 1 && c0 <= 0 && (s0 || h0 > .01))) square++;
            }
        }

        private void Add(double a, double b) { sa.Add(a); sb.Add(b); }

        /// <summary>
        /// Counts re-cut pieces of zone z overlapping, by more than .5, any arc recorded for that
        /// zone; q &lt; 0 checks every piece, otherwise only piece q, giving 0 or 1.
        /// </summary>
        private int OnCurve(int z, int q)
        {
            int cnt = zk[z], c = 0;
            double newLen = (zZ[z] - (cnt - 1) * J) / cnt;
            for (int i = q < 0 ? 0 : q; i < (q < 0 ? cnt : q + 1); i++)
            {
                double a = zz0[z] + i * (newLen + J), b = a + newLen;
                for (int k = 0; k < na; k++) if (arcZ[k] == z && b > arcA[k] + .5 && a < arcB[k] - .5) { c++; break; }
            }
            return c;
        }

        /// <summary>
        /// Start and end of piece i along the run, following the Spans layout; single means the run
        /// is one piece spanning 0 to R.
        /// </summary>
        private void PieceAt(double R, int whole, double c0, double c1, bool single, int i, out double a, out double b)
        {
            if (single) { a = 0; b = R; return; }
            int ic = c0 > 0 ? 1 : 0;
            if (c0 > 0 && i == 0) { a = 0; b = c0; return; }
            if (i - ic < whole) { double o = c0 > 0 ? c0 + J : 0; a = o + (i - ic) * (P + J); b = a + P; return; }
            a = R - c1; b = R;
        }

        /// <summary>
        /// Records the consecutive pieces of the current set-out that overlap the arc span [a, b]
        /// by more than .5 as a zone to be re-cut.
        /// </summary>
        private void Touch(double R, int whole, double c0, double c1, bool sl, int np, double a, double b, double rc, double zw)
        {
            bool single = sl || whole == 0 && c1 <= 0;
            int x0 = -1, x1 = -1;
            for (int p = 0; p < np; p++)
            {
                PieceAt(R, whole, c0, c1, single, p, out double pa, out double pb);
                if (pb <= a + .5 || pa >= b - .5) continue;
                if (x0 < 0) x0 = p;
                x1 = p;
            }
            if (x0 < 0) return;
            // Target re-cut length: P/2 for curve style B, else P scaled by rc/(rc+zw/2), e.g. P
            // 600, rc 1000, zw 400 gives 500.
            double newLen = S.Curve == BandCurve.B ? P / 2 : P * rc / (rc + zw / 2);
            // A zone touching or next to the previous one is merged into it with the union of
            // pieces and the shorter target; the merged zone keeps its index, so arcs already
            // recorded against it still match.
            if (nz > 0 && x0 <= zi1[nz - 1] + 1) { nz--; x0 = Math.Min(x0, zi0[nz]); x1 = Math.Max(x1, zi1[nz]); newLen = Math.Min(newLen, zr[nz]); }
            if (nz >= zi0.Length) return;
            PieceAt(R, whole, c0, c1, single, x0, out double lo, out _);
            PieceAt(R, whole, c0, c1, single, x1, out _, out double hi);
            double span = hi - lo;
            // If the zone is longer than one target piece but halving it would leave pieces under
            // P/3, widen it by the next piece, or by the previous one at the run's end.
            if (span > newLen + .5 && (span - J) / 2 < P / 3 - 1e-6)
            {
                if (x1 + 1 < np) x1++; else if (x0 > 0) x0--;
            }
            PieceAt(R, whole, c0, c1, single, x0, out double e0, out _);
            PieceAt(R, whole, c0, c1, single, x1, out _, out double e9);
            double zT = e9 - e0;
            zi0[nz] = x0; zi1[nz] = x1; zr[nz] = newLen; zz0[nz] = e0; zZ[nz] = zT;
            // Piece count is the smallest that keeps pieces at most newLen, e.g. zT 1210, newLen
            // 500, J 10: 1220/510 = 2.39, rounded up to 3.
            zk[nz] = Math.Max(1, (int)Math.Ceiling((zT + J) / (newLen + J) - 1e-9));
            // The arc span is stored against this zone for OnCurve.
            if (na < arcA.Length) { arcA[na] = a; arcB[na] = b; arcZ[na] = nz; na++; }
            nz++;
        }
    }
}
