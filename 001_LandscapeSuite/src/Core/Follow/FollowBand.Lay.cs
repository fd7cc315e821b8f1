/*
 * Lays pieces of length p (along) and width d (across) in courses parallel to a reference
 * polyline, where course k covers offsets k·d to (k+1)·d, trimmed to the width at each vertex. For
 * each course the code estimates joint opening from curvature and builds a cumulative piece-count
 * coordinate mu over the vertices. It splits the vertices into runs whose band lies inside the
 * half-plane limits, places cuts in mu, and turns each span between cuts into a polygon through
 * tAt and at. End slivers are then merged or split, and every piece plus one info record per
 * course goes into a single FollowBandResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Follow
{
    /// <summary>道線に沿った帯状の割付。</summary>
    public static class FollowBand
    {
        /// <summary>
        /// Across-line offsets of one course at one vertex; Full means a whole d-wide band that was
        /// not narrowed by sharing a small remainder.
        /// </summary>
        private sealed class CourseBand { public double Lo, Hi; public bool Full; }

        public static FollowBandResult Lay(FollowBandSpec S)
        {
            // Copied into new lists so the rotation and closing append below leave S.Ref's lists
            // untouched.
            var pts = new List<LayPt>(S.Ref.Pts);
            var tan = new List<LayPt>(S.Ref.Tan);
            bool closed = S.Ref.Closed;
            if (closed)
            {
                // 頂点を Start から回転し、先頭を末尾に足して閉じる。
                int start = S.Start;
                pts = pts.Skip(start).Concat(pts.Take(start)).ToList();
                tan = tan.Skip(start).Concat(tan.Take(start)).ToList();
                // For example, 4 vertices with Start = 1 become 1,2,3,0,1, so N = 5 and the last
                // segment closes the ring.
                pts.Add(pts[0]); tan.Add(tan[0]);
            }
            int N = pts.Count;
            double d = S.D, p = S.P, gmax = S.GMax;
            var mode = S.Mode;
            var W = new double[N];
            for (int i = 0; i < N; i++)
                W[i] = S.Width != null ? S.Width(i, pts[i], tan[i]) : S.WidthConst;
            var e = new List<double>();                                   // 頂点間の単位角
            for (int i = 0; i < N - 1; i++)
            {
                // Signed turning angle between neighbouring tangents from atan2(cross, dot);
                // divided by the segment length it gives curvature, so 1/e[i] is a signed radius.
                double th = Math.Atan2(tan[i].X * tan[i + 1].Y - tan[i].Y * tan[i + 1].X, tan[i].Dot(tan[i + 1]));
                double len = FollowGeom.Len(pts[i + 1] - pts[i]);
                // Guards against division by zero when two vertices coincide.
                if (len == 0) len = 1e-9;
                e.Add(th / len);
            }
            // Repeats the last curvature so e has N entries, matching the vertex count.
            e.Add(e.Count > 0 ? e[e.Count - 1] : 0.0);

            var half = S.Half ?? new List<Func<LayPt, double>>();
            var okH = new List<Func<LayPt, bool>>();
            for (int i = 0; i < half.Count; i++)
            {
                var hh = half[i];
                // Without an explicit HalfOk test, a point counts as inside when its half-plane
                // value is not negative.
                okH.Add(S.HalfOk != null && i < S.HalfOk.Count && S.HalfOk[i] != null ? S.HalfOk[i] : (q => !(hh(q) < 0)));
            }
            Func<LayPt, bool> inside = q => { foreach (var c in okH) if (!c(q)) return false; return true; };
            // 道線上の位置 t の単位接線と基準点
            Func<double, LayPt> tanAt = t =>
            {
                // The segment index is clamped to 0..N-2, so t = N-1 interpolates the last segment
                // with u = 1; at least two vertices are needed.
                int i = Math.Min(N - 2, Math.Max(0, (int)Math.Floor(t)));
                double u = t - i;
                return FollowGeom.Unit(FollowGeom.Lerp(tan[i], tan[i + 1], u));
            };
            Func<double, LayPt> refAt = t =>
            {
                int i = Math.Min(N - 2, Math.Max(0, (int)Math.Floor(t)));
                double u = t - i;
                return FollowGeom.Lerp(pts[i], pts[i + 1], u);
            };
            // Point offset by u along the perpendicular of the interpolated tangent at position t
            // on the reference line.
            Func<double, double, LayPt> at = (t, u) => refAt(t) + FollowGeom.Perp(tanAt(t)) * u;

            Func<int, int, CourseBand> bnd = (i, k) =>
            {
                double w = W[i];
                // Example with d = 30 and w = 95: mn = 3 and r = 5, which is under d/3, so course
                // 2 ends and course 3 starts at 60 + 17.5 = 77.5. Course 3 is then clipped to 95.
                int mn = (int)Math.Floor(w / d + 1e-9);
                double r = w - mn * d;
                double lo = k * d, hi = (k + 1) * d;
                bool mg = false;
                // A remainder of 0.5 or less is dropped, and one of d/3 or more keeps its own
                // narrow course; in between, the last full course and the remainder split their
                // combined width evenly.
                if (r > 0.5 && r < d / 3.0 - 1e-6 && mn >= 1)
                {
                    if (k == mn - 1) { hi = (mn - 1) * d + (d + r) / 2; mg = true; }
                    if (k == mn) { lo = (mn - 1) * d + (d + r) / 2; mg = true; }
                }
                hi = Math.Min(hi, w);
                // No band when it starts within 0.5 of the width or is thinner than 0.5.
                if (lo >= w - 0.5 || hi - lo < 0.5) return null;
                return new CourseBand { Lo = lo, Hi = hi, Full = (hi - lo) > d - 0.5 && !mg };
            };

            // Enough courses to cover the widest vertex, optionally capped by S.Courses.
            int kMax = (int)Math.Ceiling(W.Max() / d - 1e-9);
            if (S.Courses.HasValue) kMax = Math.Min(kMax, S.Courses.Value);

            var res = new FollowBandResult { N = N, Pts = pts };
            // Cut positions and end-spread flags from the first run laid, reused by later runs
            // when StackFrom is set.
            List<double> stackTicks = null; bool stackS = false, stackE = false;   // S.StackFrom の起点列

            for (int k = 0; k < kMax; k++)
            {
                FollowStop.Check();
                var B = new CourseBand[N];
                for (int i = 0; i < N; i++) B[i] = bnd(i, k);
                double um = (k + 0.5) * d;

                // ── 曲率による目地の開き ──
                double rmin = double.PositiveInfinity;
                for (int i = 0; i < N - 1; i++)
                {
                    if (B[i] == null || Math.Abs(e[i]) < 1e-9) continue;
                    double rho = 1.0 / e[i];
                    // Distance from each centre of curvature to the nearer band edge; the smallest
                    // one gives the worst joint opening.
                    rmin = Math.Min(rmin, Math.Min(Math.Abs(rho - k * d), Math.Abs(rho - (k + 1) * d)));
                }
                // A piece of length p on radius rmin opens its joint by about p·d/rmin at the far
                // edge; zero on straight lines.
                double open = double.IsPositiveInfinity(rmin) ? 0 : p * d / rmin;
                // Rectangular whole pieces are used in Whole mode, or in ByUnit mode while the
                // opening stays within gmax.
                bool whole = mode == CurveRule.Whole || (mode == CurveRule.ByUnit && open <= gmax + 0.01);
                if (S.StackFrom != null) whole = false;

                // ── 弧長写像 tAt ──
                var mu = new double[N];
                mu[0] = 0;
                for (int i = 0; i < N - 1; i++)
                {
                    double du;
                    if (whole)
                    {
                        double dlen = FollowGeom.Len(at(i + 1, um) - at(i, um));
                        double rho = Math.Abs(e[i]) < 1e-9 ? double.PositiveInfinity : Math.Abs(1.0 / e[i] - um);
                        // Arc length at the course centre taken by one piece whose inner edge is p
                        // long, so mu counts wedge-shaped pieces; on straight lines it is p.
                        double dpath = double.IsPositiveInfinity(rho) ? p : rho * 2 * Math.Atan(p / 2 / Math.Max(1, rho - d / 2));
                        du = dlen / dpath;
                    }
                    else if (S.StackFrom != null)
                    {
                        double uu = S.StackFrom.Value;
                        // Stacked courses measure length at the fixed offset StackFrom, so every
                        // course shares one mu scale.
                        du = FollowGeom.Len(at(i + 1, uu) - at(i, uu)) / p;
                    }
                    else
                    {
                        // The longer edge sets the count, so no piece edge is longer than p.
                        double dlen = Math.Max(
                            FollowGeom.Len(at(i + 1, k * d) - at(i, k * d)),
                            FollowGeom.Len(at(i + 1, (k + 1) * d) - at(i, (k + 1) * d)));
                        du = dlen / p;
                    }
                    mu[i + 1] = mu[i] + du;
                }
                // Inverse of mu: binary search for the segment containing m, then linear
                // interpolation; values outside mu are clamped to 0 or N-1.
                Func<double, double> tAt = m =>
                {
                    int lo = 0, hi = N - 1;
                    if (m <= mu[0]) return 0;
                    if (m >= mu[N - 1]) return N - 1;
                    while (hi - lo > 1) { int mid = (lo + hi) >> 1; if (mu[mid] <= m) lo = mid; else hi = mid; }
                    double span = mu[hi] - mu[lo];
                    return lo + (span > 0 ? (m - mu[lo]) / span : 0);
                };

                // ── 施工範囲 ──
                var runs = new List<Run>();
                // Explicit runs from the spec replace the scan only for the first course.
                if (S.Runs != null && k == 0)
                {
                    foreach (var rr in S.Runs) runs.Add(new Run { I0 = rr.I0, I1 = rr.I1, Fit = rr.Fit });
                }
                else
                {
                    int start = -1; char prev = '\0';
                    for (int i = 0; i < N; i++)
                    {
                        // Classifies each vertex as full 'f', partial 'p' or none; with Reach a
                        // band also counts when a point 0.5 inside either edge is inside.
                        char cur = B[i] != null && (inside(at(i, ((B[i].Lo + B[i].Hi) / 2)))
                            || (S.Reach && (inside(at(i, B[i].Lo + 0.5)) || inside(at(i, B[i].Hi - 0.5))))) ? (B[i].Full ? 'f' : 'p') : '\0';
                        if (cur != prev)
                        {
                            // With ShareHandover, a run that hands over directly to another ends
                            // on the shared vertex i instead of i-1.
                            if (prev != '\0') runs.Add(new Run { I0 = start, I1 = (cur != '\0' && S.ShareHandover) ? i : i - 1, Part = prev == 'p' });
                            start = i; prev = cur;
                        }
                    }
                    if (prev != '\0') runs.Add(new Run { I0 = start, I1 = N - 1, Part = prev == 'p' });
                    if (half.Count > 0 && S.ReachOne)
                    {
                        foreach (var rn in runs)   // 隣に他の区間が無ければ端を1つずつ伸ばす
                        {
                            // Grows a run by one vertex on each side when that vertex has a band
                            // and no other run covers it.
                            if (rn.I0 > 0 && B[rn.I0 - 1] != null && !runs.Any(o => o != rn && o.I1 >= rn.I0 - 1 && o.I0 <= rn.I0 - 1)) rn.I0--;
                            if (rn.I1 < N - 1 && B[rn.I1 + 1] != null && !runs.Any(o => o != rn && o.I0 <= rn.I1 + 1 && o.I1 >= rn.I1 + 1)) rn.I1++;
                        }
                    }
                    // Only a closed line covered by one run from vertex 0 to N-1 is treated as a
                    // loop.
                    if (closed && runs.Count == 1 && runs[0].I0 == 0 && runs[0].I1 == N - 1) runs[0].Loop = true;
                }

                // Wraps the course offset into [0,1): -0.25 % 1 = -0.25, +1 = 0.75, % 1 = 0.75.
                double shift = S.Shift != null ? ((S.Shift(k) % 1 + 1) % 1) : 0.0;
                var info = new FollowCourse { K = k, RT = rmin, Open = open, Whole = whole };

                for (int ri = 0; ri < runs.Count; ri++)
                {
                    var rn = runs[ri];
                    // A run needs at least one segment.
                    if (rn.I1 - rn.I0 < 1) continue;
                    double ma = mu[rn.I0], mb = mu[rn.I1];
                    // 切り目
                    var vq = new List<double>();
                    bool fit = rn.Fit;
                    bool sprW = false, sprS = false, sprE = false;
                    if (fit)
                    {
                        // Fit runs use equal pieces no longer than one unit: a span of 3.4 gives
                        // nk = 4 pieces of 0.85.
                        int nk = (int)Math.Ceiling(mb - ma - 1e-6);
                        for (int q = 0; q <= nk; q++) vq.Add(ma + (mb - ma) * q / nk);
                    }
                    else
                    {
                        if (rn.Loop && whole)
                        {
                            int nC = (int)Math.Floor(mb - ma + 1e-9);
                            double extra = (mb - ma) - nC;
                            // A loop of 20.3 units gives 20 pieces if spreading 0.3·p over 20
                            // joints (0.015·p each) keeps the opening within gmax.
                            if (extra < 1e-6 || open + extra * p / nC <= gmax + 1e-9)
                            {
                                sprW = true;
                                info.Spread = extra * p / nC;
                                for (int q = 0; q <= nC; q++) vq.Add(ma + (mb - ma) * q / nC);
                            }
                        }
                        if (!sprW)
                        {
                            // Reuses the stored cuts that fall strictly inside this run, plus its
                            // own ends.
                            if (stackTicks != null && S.StackFrom != null)
                            {
                                vq.Add(ma);
                                vq.AddRange(stackTicks.Where(x => x > ma + 1e-6 && x < mb - 1e-6));
                                vq.Add(mb);
                                sprS = stackS; sprE = stackE;
                            }
                            else if (mb - ma <= 1.000001 && !rn.Loop)
                            {
                                // A run of at most one unit becomes a single piece.
                                vq.Add(ma); vq.Add(mb);
                            }
                            else
                            {
                                vq.Add(ma);
                                // Cuts fall on integers plus shift: ma = 2.3 with shift 0.5 gives
                                // 2.5, 3.5, and so on up to mb.
                                for (double cut = Math.Ceiling(ma - shift + 1e-6) + shift; cut < mb - 1e-6; cut++)
                                    if (cut > ma + 1e-6) vq.Add(cut);
                                vq.Add(mb);
                            }
                            // 端片が短すぎれば隣の切り目を中央へ寄せる
                            if (vq.Count > 2 && vq[1] - vq[0] < 1.0 / 3 - 1e-6) { vq[1] = (vq[0] + vq[2]) / 2; res.Moved++; sprS = true; }
                            int nv = vq.Count;
                            // An end piece shorter than a third of a unit shares its neighbour's
                            // length: [0, 0.2, 1.2, 2.2] becomes [0, 0.6, 1.2, 2.2], and the end
                            // rule works the same way.
                            if (nv > 2 && vq[nv - 1] - vq[nv - 2] < 1.0 / 3 - 1e-6) { vq[nv - 2] = (vq[nv - 3] + vq[nv - 1]) / 2; res.Moved++; sprE = true; }
                        }
                    }
                    if (S.StackFrom != null && stackTicks == null)
                    {
                        // Captured once, from the first run with at least one segment, together
                        // with its spread flags.
                        stackTicks = new List<double>(vq);
                        stackS = sprS; stackE = sprE;
                    }

                    int rIdx = ri;
                    var part = rn.Part;
                    Func<double, double, int, int, FollowPiece> mk = (m1, m2, q, nJ) =>
                    {
                        double tb = tAt(m1), te = tAt(m2);
                        // uk marks a piece exactly one unit long, or any piece of an evenly spread
                        // loop.
                        bool uk = Math.Abs(m2 - m1 - 1) < 1e-6 || sprW;
                        // End pieces are the first and last, and also the second and
                        // second-to-last when an end cut was moved toward the middle.
                        bool uend = q == 0 || q == nJ - 2 || (sprS && q == 1) || (sprE && q == nJ - 3);
                        double tm = tAt((m1 + m2) / 2);
                        // Band from the vertex nearest the middle, then nearest the start, then a
                        // default full band.
                        var mbnd = At(B, FollowGeom.JsRound(tm)) ?? At(B, FollowGeom.JsRound(tb)) ?? new CourseBand { Lo = k * d, Hi = (k + 1) * d, Full = true };
                        var cen = tanAt(tm);
                        double th = Math.Atan2(cen.Y, cen.X);
                        List<LayPt> pc;
                        FollowKind kind;
                        double llo = double.NaN, lhi = double.NaN;
                        // Whole pieces are exact p×d rectangles centred on the course centre line,
                        // ignoring curvature.
                        if (uk && whole && mbnd.Full && !fit)
                        {
                            var c0 = at(tm, um); var n = FollowGeom.Perp(cen);
                            pc = new List<LayPt> { c0 + cen * (-p / 2) + n * (-d / 2), c0 + cen * (p / 2) + n * (-d / 2), c0 + cen * (p / 2) + n * (d / 2), c0 + cen * (-p / 2) + n * (d / 2) };
                            kind = FollowKind.Full;
                        }
                        else
                        {
                            var pA = new List<LayPt>(); var pB = new List<LayPt>();
                            var sl = new List<double> { tb };
                            // Samples the start, every vertex passed, and the end, so the edges
                            // follow the polyline.
                            for (int t0 = (int)Math.Floor(tb) + 1; t0 < te; t0++) sl.Add(t0);
                            sl.Add(te);
                            foreach (var s in sl)
                            {
                                var b = At(B, Math.Min(N - 1, Math.Max(0, FollowGeom.JsRound(s)))) ?? mbnd;
                                pA.Add(at(s, b.Lo)); pB.Add(at(s, b.Hi));
                            }
                            pc = new List<LayPt>(pA);
                            for (int i = pB.Count - 1; i >= 0; i--) pc.Add(pB[i]);
                            // Lengths of the inner and outer edges; for unit pieces a difference
                            // over 1% of p makes the piece a Taper.
                            llo = FollowGeom.PathLen(pA); lhi = FollowGeom.PathLen(pB);
                            if (fit) kind = FollowGeom.Judge(pc, p, d, th) == FollowKind.Sliver ? FollowKind.Sliver : FollowKind.Fit;
                            else if (uk && mbnd.Full) kind = Math.Abs(llo - lhi) > 0.01 * p ? FollowKind.Taper : FollowKind.Full;
                            else kind = FollowGeom.Judge(pc, p, d, th);
                        }
                        // 半平面で切り取る
                        if (half.Count > 0)
                        {
                            double pre = Math.Abs(FollowGeom.Area(pc));
                            var pr = pc;
                            for (int i = 0; i < half.Count; i++)
                            {
                                var ok = S.HalfOk != null && i < S.HalfOk.Count ? S.HalfOk[i] : null;
                                // A half-plane is skipped only when an explicit HalfOk test
                                // accepts every vertex.
                                if (ok != null && pr.All(z => ok(z))) continue;
                                pr = FollowGeom.ClipHalf(pr, half[i]);
                            }
                            // Pieces clipped to under 3 vertices or an area under 1 are dropped.
                            if (pr.Count < 3 || Math.Abs(FollowGeom.Area(pr)) < 1.0) return null;
                            // Only a loss of more than 0.5% of the area counts as a cut; smaller
                            // changes keep the original polygon and kind.
                            if (Math.Abs(FollowGeom.Area(pr)) < 0.995 * pre)
                            {
                                pc = pr;
                                kind = FollowGeom.Judge(pr, p, d, th);
                                uend = true;   // 切り取られた片は端として扱う
                            }
                        }
                        // Mid flags cut or sliver pieces inside a full run that are not at its
                        // ends.
                        return new FollowPiece { Poly = pc, Kind = kind, Course = k, Run = rIdx, End = uend,
                            Mid = !uend && (kind == FollowKind.Cut || kind == FollowKind.Sliver) && !part,
                            Part = part, M1 = m1, M2 = m2, Th = th, Llo = llo, Lhi = lhi };
                    };
                    var rp = new List<FollowPiece>();
                    for (int q = 0; q + 1 < vq.Count; q++)
                    {
                        var pp = mk(vq[q], vq[q + 1], q, vq.Count);
                        // Dropped pieces leave gaps, but q still indexes vq, so the end flags
                        // follow cut positions.
                        if (pp != null) rp.Add(pp);
                    }
                    // 端の細片は隣と結合し、収まらなければ中央で2本に分ける
                    Action<bool> merge = atStart =>
                    {
                        if (rp.Count < 2) return;
                        int a = atStart ? 0 : rp.Count - 1, b = atStart ? 1 : rp.Count - 2;
                        var s = rp[a]; var sib = rp[b];
                        if (s.Kind != FollowKind.Sliver) return;
                        // Union of the sliver and its neighbour along the line.
                        double m1 = Math.Min(s.M1, sib.M1), m2 = Math.Max(s.M2, sib.M2);
                        // q = 0 with nJ = 2 marks the result as an end piece.
                        var mm = mk(m1, m2, 0, 2);
                        if (mm != null)
                        {
                            // 結合片は向き Th に沿った外接矩形の辺の長さで判定する
                            double cs = Math.Cos(mm.Th), sn = Math.Sin(mm.Th);
                            double ax0 = 1e18, ax1 = -1e18, ay0 = 1e18, ay1 = -1e18;
                            foreach (var q in mm.Poly)
                            {
                                double ux = q.X * cs + q.Y * sn, vv = -q.X * sn + q.Y * cs;
                                ax0 = Math.Min(ax0, ux); ax1 = Math.Max(ax1, ux); ay0 = Math.Min(ay0, vv); ay1 = Math.Max(ay1, vv);
                            }
                            // The merged piece is kept only if its extent along Th fits p and d
                            // with a tolerance of 1.
                            if (ax1 - ax0 <= p + 1.0 && ay1 - ay0 <= d + 1.0)
                            {
                                mm.Kind = FollowGeom.Judge(mm.Poly, p, d, mm.Th);
                                // A merged piece that cannot be classified is treated as Cut.
                                if (mm.Kind == FollowKind.Unknown) mm.Kind = FollowKind.Cut;
                                mm.End = true; mm.Mid = false;
                                int idx = Math.Min(a, b);
                                rp.RemoveRange(idx, 2); rp.Insert(idx, mm);
                                res.Moved++;
                                return;
                            }
                        }
                        // 拡張寸法が圏外ならそのまま中央で2本に分ける
                        double mid = (m1 + m2) / 2;
                        // Two halves of the union; if either half is dropped by clipping, the
                        // original pieces stay.
                        var la = mk(m1, mid, 0, 2); var lb = mk(mid, m2, 0, 2);
                        if (la != null && lb != null)
                        {
                            la.End = lb.End = true; la.Mid = lb.Mid = false;
                            int idx = Math.Min(a, b);
                            rp.RemoveRange(idx, 2); rp.InsertRange(idx, new[] { la, lb });
                            res.Moved++;
                        }
                    };
                    // Fit runs keep their equal pieces unchanged.
                    if (!fit) { merge(true); merge(false); }
                    foreach (var pp in rp) { res.Pieces.Add(pp); info.N++; }
                }
                // One info record is added per course, even when no pieces were laid.
                res.Info.Add(info);
            }
            return res;
        }

        /// <summary>
        /// Bounds-checked lookup that returns null outside the vertex range.
        /// </summary>
        private static CourseBand At(CourseBand[] B, int i)
        {
            if (i < 0 || i >= B.Length) return null;
            return B[i];
        }

        /// <summary>
        /// Inclusive vertex range I0..I1; Part marks a partial band, Fit comes from the spec and
        /// Loop marks a run covering the whole closed line.
        /// </summary>
        private sealed class Run { public int I0, I1; public bool Fit, Part, Loop; }
    }
}
