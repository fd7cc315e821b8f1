/*
 * Lays car park plans in a frame turned by theta about the site's centroid. OneWay fills the whole
 * site with aisle modules, and Zones fills the middle inside an edge ring that Ring first stores
 * on the shared context. Both paths cut aisles to the region, join them to the entry throat, plan
 * bands of bays on each side and lay them on shared bay grids, then pass the layout to Finish.
 * Finish fills bays back in, places accessible, charging and family bays nearest the door, then
 * numbers and counts. A plan that cannot be laid comes back with Ok false and a reason in Why.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// The layouts. A layout is one answer: how the rows run, the bay angle
    /// and where the aisles go, either filling the whole site or a row round
    /// the edge with the middle filled. Each ends in the shared finish.
    /// </summary>
    public static class CarParkLayouts
    {
        // ---------------------------------------------------- all one-way

        internal static CarParkLayout OneWay(CarParkContext c, double theta, int ang,
                                      bool loop, int phase)
        {
            // Lays parallel aisles along frame X, each with a row of depth D below and above.
            // Phase sets where the modules start: 0 puts a row against the low edge, 1 puts one
            // against the high edge, and 2 centres an aisle on the entry's Y. Loop makes two-way
            // aisles join at both ends like one-way ones. Null is returned only for phase 2 when
            // the entry runs across the rows.
            var p = c.P;
            double setback = c.Setback;
            var L = New(c, theta, ang, "one");
            L.Loop = loop;
            L.Phase = phase;
            var F = L.Frame;
            var ctx = c.Site.To(F);
            var g = BayGeo.Of(p, ang);
            L.Sin = g.Sin;
            // Angles of 90 and over give two-way aisles with Sign 0, kept at full length. Smaller
            // angles give one-way aisles whose sign alternates with the module index, and these
            // are trimmed to their crossings further down.
            bool sq = ang >= 90;

            // The entry point, its inward direction and its direction across the mouth, all in the
            // frame; Throat later uses these to run a strip of entry width inwards.
            var l = F.ToFrame(c.Em);
            var normF = F.DirToFrame(c.En);
            var tdF = F.DirToFrame(c.Td);
            // The entry runs across the aisles when its inward direction is at least half along
            // frame Y. Phase 2 would centre an aisle on that entry's Y, so it is only tried when
            // the entry runs along the aisles.
            bool across = Math.Abs(normF.Y) >= .5;
            if (phase == 2 && across) return null;

            double strip = Math.Max(0, c.Spec.StripEff);
            // The usable depth lies between the setbacks. It must hold at least one row and its
            // aisle, e.g. D 5000 and A 6000 need 11000.
            double yLo = ctx.Y0 + setback, yHi = ctx.Y1 - setback;
            if (yHi - yLo < g.D + g.A)
                return Refuse(L, "the site is too narrow for a row and its aisle this way");

            // The first aisle's lower edge. With phase 0, yLo 0 and D 5000 it is 5000, leaving
            // room for one row below it; phase 1 mirrors this from the top edge.
            double y0 = phase == 1 ? yHi - g.D - g.A
                      : phase == 0 ? yLo + g.D
                      : l.Y - g.A / 2;
            // Modules repeat every row, aisle and row, so neighbouring modules meet back to back.
            // For example, D 5000 and A 6000 give a pitch of 16000.
            double Pitch = 2 * g.D + g.A;
            // Modules of an aisle with a row either side, pitched from `yy0`,
            // each strip gap widening the pitch by `sw`, all shifted by `sh`.
            Func<double, Func<HashSet<int>, double, double, List<Module>>> modsOf = yy0 =>
            {
                // The index range covers the whole depth with two spare modules each side, so that
                // a plan widened by strips or shifted still reaches both edges.
                int kmin = (int)Math.Floor((yLo - yy0) / Pitch) - 2;
                int kmax = (int)Math.Ceiling((yHi - yy0) / Pitch) + 2;
                return (gaps, sw, sh) =>
                {
                    var S = new List<Module>();
                    for (int k = kmin; k <= kmax; k++)
                    {
                        // Each gap j lies between modules j and j+1. Module k moves up by sw for
                        // every gap below it when k is positive and down for every gap at or above
                        // it when k is negative. For example, gaps {0, 2} and k 3 give yy0 + sh +
                        // 3·Pitch + 2·sw.
                        double y = yy0 + sh + k * Pitch + sw *
                            (k >= 0 ? gaps.Count(j => j >= 0 && j < k)
                                    : -gaps.Count(j => j >= k && j < 0));
                        // The aisle itself must fit whole. The module is then kept when at least
                        // one of its two rows fits, and Low and High record which ones do.
                        if (y < yLo - 1e-6 || y + g.A > yHi + 1e-6) continue;
                        bool low = y - g.D >= yLo - 1e-6, high = y + g.A + g.D <= yHi + 1e-6;
                        if (low || high)
                            S.Add(new Module
                            {
                                Ya = y, Low = low, High = high, K = k,
                                StripBelow = gaps.Contains(k - 1),
                                StripAbove = gaps.Contains(k)
                            });
                    }
                    return S;
                };
            };
            double StripW;
            // The first plan is pitched from the phase's start line; StripPlan may widen its
            // strips and reports the width used.
            var mods = StripPlan(modsOf(y0), strip, c.Spec.StripEvery, yLo, yHi, g.D, g.A, out StripW);
            // With strips the pitch also gets its chance from the site's edge:
            // whichever lays more rows wins, then whichever lays more strips.
            if (strip > 0 && phase != 2)
            {
                // Tries the alternative: an aisle flush with the edge the phase starts from. This
                // drops the outer row there but may let more strips or rows fit the rest.
                double yy = phase == 0 ? yLo : yHi - g.A;
                var aMods = StripPlan(modsOf(yy), strip, c.Spec.StripEvery, yLo, yHi, g.D, g.A, out double aW);
                int a = RowsOf(mods), b = RowsOf(aMods);
                // More rows wins outright. On equal rows, more strips wins, and a full tie keeps
                // the first plan.
                if (b > a || (b == a && StripsOf(aMods) > StripsOf(mods)))
                {
                    mods = aMods; StripW = aW;
                }
            }
            // Depth is in millimetres, so dividing by 1000 prints metres, e.g. 23456 gives
            // "23.46".
            if (strip > 0 && StripsOf(mods) == 0)
                L.StripNote = "Strip asked, none laid this way: no two rows stand back to back in the depth ("
                            + Math.Round((yHi - yLo) / 1000, 2).ToString("0.00", CultureInfo.InvariantCulture) + " m)";
            // From here on, strip holds the width that was actually chosen, which may be wider
            // than the one asked for.
            strip = StripW;
            L.StripW = StripsOf(mods) > 0 ? StripW : 0;
            var segs = new List<Seg>();
            // Each aisle is cut by the region into spans, and spans shorter than one aisle width
            // are dropped. ((k % 2) + 2) % 2 keeps parity right for negative k: k -1 gives 1, so
            // its sign is -1.
            foreach (var m in mods)
                foreach (var span in CarParkGeom.BandSpans(ctx, m.Ya, m.Ya + g.A, setback))
                    if (span[1] - span[0] >= g.A)
                        segs.Add(new Seg
                        {
                            M = m, Lo = span[0], Hi = span[1], Y0 = m.Ya, Y1 = m.Ya + g.A,
                            Sign = sq ? 0 : ((m.K % 2) + 2) % 2 == 0 ? 1 : -1
                        });
            if (segs.Count == 0) return Refuse(L, "no aisle fits this way");

            // Holds every joining rectangle: the across-entry link, links between neighbouring
            // aisles, and cross aisles.
            var conns = new List<List<LayPt>>();
            var ctrans = ctx.Transposed();
            // When the entry runs across the rows, a throat-wide rectangle is built. It runs from
            // the band holding the point 300 inside the entry to the farthest aisle edge lying
            // fully under the throat's width, so the entry reaches past the nearest aisle.
            if (across)
            {
                double bL = l.X - c.ThroatW / 2, bR = l.X + c.ThroatW / 2;
                double y = l.Y + normF.Y * 300;
                foreach (var band in CarParkGeom.BandSpans(ctrans, bL, bR, 0))
                {
                    // Only the band that contains the point just inside the entry is used, and the
                    // loop stops after that band.
                    if (y < band[0] || y > band[1]) continue;
                    double tip = double.NaN;
                    foreach (var sg in segs)
                    {
                        if (sg.Y0 < band[0] - 1 || sg.Y1 > band[1] + 1) continue;
                        if (sg.Lo > bL + 1 || sg.Hi < bR - 1) continue;
                        // Inward +Y keeps the highest aisle top, and inward -Y keeps the lowest
                        // aisle bottom.
                        tip = double.IsNaN(tip) ? normF.Y > 0 ? sg.Y1 : sg.Y0
                            : normF.Y > 0 ? Math.Max(tip, sg.Y1) : Math.Min(tip, sg.Y0);
                    }
                    if (double.IsNaN(tip)) break;
                    conns.Add(normF.Y > 0 ? CarParkGeom.Rect(bL, band[0], bR, tip)
                                          : CarParkGeom.Rect(bL, tip, bR, band[1]));
                    break;
                }
            }

            // The throat is sampled against the outer site, not the setback region. It ends at the
            // first point on an aisle or a link.
            var throat = Throat(c.Outer.To(F), l, normF, tdF, c.ThroatW, c.Diag,
                               pt => InRects(pt, segs, conns));
            if (throat == null) return Refuse(L, "the entry reaches no aisle this way");
            var ord = new List<Module>(mods);
            // Sorting by aisle height makes neighbours in ord adjacent in Y. A pair is joined only
            // when their indices differ by one, so no skipped module lies between them.
            ord.Sort((a, b) => a.Ya.CompareTo(b.Ya));
            // One-way aisles, or a requested loop, get links at both overlapping ends. Two-way
            // aisles get one link, only where exactly one of the two aisles is already reached.
            bool wrap = loop || !sq;
            // Each pass recomputes what the throat reaches, because a new link can bring further
            // aisles in. The loop stops when a pass adds nothing, or after 64 passes.
            for (int pass = 0; pass < 64; pass++)
            {
                // Join neighbouring aisles until nothing more joins: one-way
                // aisles are joined at both ends, two-way ones only where a
                // join reaches an aisle the entry does not reach yet.
                var conn = Connected(segs, conns, throat);
                bool moved = false;
                for (int i = 0; i + 1 < ord.Count; i++)
                {
                    if (ord[i + 1].K - ord[i].K != 1) continue;
                    foreach (var up in segs)
                    {
                        if (!ReferenceEquals(up.M, ord[i])) continue;
                        foreach (var lo in segs)
                        {
                            if (!ReferenceEquals(lo.M, ord[i + 1])) continue;
                            // The two aisles' shared X range must hold an aisle-wide link plus
                            // 100.
                            double a = Math.Max(up.Lo, lo.Lo), b = Math.Min(up.Hi, lo.Hi);
                            if (b - a < g.A + 100) continue;
                            bool ku = conn.Contains(up), kl = conn.Contains(lo);
                            if (!wrap && ku == kl) continue;
                            // Wrapping pairs that are both reached were linked on the first pass,
                            // so later passes skip them.
                            if (wrap && pass > 0 && ku && kl) continue;
                            var cand = new List<bool>();
                            if (wrap) { cand.Add(true); cand.Add(false); }
                            else cand.Add(Math.Abs(a - l.X) <= Math.Abs(b - l.X));
                            foreach (bool cwide in cand)
                            {
                                // The link runs from the lower aisle's bottom to the upper aisle's
                                // top, through the two back-to-back rows between them. It is moved
                                // inwards in 250 steps until its edges sit inside the setback.
                                var q = Connector(ctx, setback, a, b, up.Y0, lo.Y1, g.A, cwide);
                                if (q == null && !wrap)
                                    q = Connector(ctx, setback, a, b, up.Y0, lo.Y1, g.A, !cwide);
                                // A link with both opposite corners within 1 of an existing one
                                // counts as a duplicate, which keeps repeated passes from stacking
                                // links.
                                if (q != null && !HasRect(conns, q)) { conns.Add(q); moved = true; }
                            }
                        }
                    }
                }
                if (!moved) break;
            }
            // Cross aisles are added to conns when any free stretch of aisle would hold more bays
            // than the profile allows.
            int cross = CrossStrips(segs, conns, throat, ctrans, setback, g, p, false);
            L.C.CrossAisles = cross;
            double edgeW = CarParkAisles.EdgeW(c.Spec, p);
            if (edgeW > 0)
                for (int ci = 0; ci < conns.Count; ci++)
                    conns[ci] = CarParkAisles.AlongOutline(conns[ci], ctx, setback, edgeW);
            // Reach is computed again after the cross aisles, so aisles joined only through a
            // cross aisle count as live.
            var live = Connected(segs, conns, throat);

            var lives = new List<List<LayPt>>(conns) { throat };
            foreach (var sg in segs)
                if (live.Contains(sg))
                {
                    // Crossings are the X ranges of links and the throat inside the aisle's slab.
                    var occ = Crossings(sg, lives);
                    // A one-way aisle keeps only the stretch between its
                    // first and last crossing.
                    if (!sq)
                    {
                        // A one-way aisle with fewer than two crossings has no way through, so it
                        // is not made live. For example, crossings at 0..6000 and 40000..46000 on
                        // an aisle spanning 0..60000 trim it to 0..46000.
                        if (occ.Count < 2) continue;
                        double a = double.MaxValue, b = double.MinValue;
                        foreach (var o in occ) { a = Math.Min(a, o[0]); b = Math.Max(b, o[1]); }
                        sg.Lo = Math.Max(sg.Lo, a); sg.Hi = Math.Min(sg.Hi, b);
                        if (sg.Hi - sg.Lo < g.A) continue;
                    }
                    sg.Live = true;
                }
            // Bends are built from the links, and their regions become obstacles so that bays do
            // not sit on the turns.
            L.Bends = CarParkAisles.Connectors(segs, conns, ctx, setback, p, c.Spec, sq);
            var obstacles = new List<List<LayPt>>(lives);
            foreach (var bd in L.Bends)
                if (bd.Region != null && bd.Region.Count >= 3) obstacles.Add(bd.Region);
            // Fills are kept only clear of links, the throat, live aisles and bend regions. Kept
            // fills are also drawn as extras in world coordinates.
            KeepFills(L.Bends, ctx, new List<List<LayPt>>(lives).Concat(segs.Where(x => x.Live).Select(x => x.Rect)));
            foreach (var bd in L.Bends)
                if (bd.Fill != null)
                {
                    obstacles.Add(bd.Fill);
                    L.Extra.Add(L.Frame.ToWorld(bd.Fill));
                }

            // Paving is every obstacle except fills, plus the live aisles. A bay must open onto
            // paving, so a fill does not count as a way out.
            var paved = new List<List<LayPt>>(obstacles);
            foreach (var bd in L.Bends)
                if (bd.Fill != null) paved.Remove(bd.Fill);
            foreach (var sg in segs) if (sg.Live) paved.Add(sg.Rect);
            Func<LayPt, bool> inPaved = pt =>
            {
                foreach (var q in paved) if (InQuad(pt, q)) return true;
                return false;
            };

            var bandsL = new List<Band>();
            foreach (var sg in segs)
            {
                if (!sg.Live) continue;
                // Two-way aisles have Sign 0, and their bays are laid with the forward sign.
                int sign = sg.Sign == 0 ? 1 : sg.Sign;
                var m = sg.M;
                // The lower row runs from Ya-D to Ya with its front on the aisle edge. It takes
                // the strip offset only when a gap lies below its module.
                if (m.Low)
                    bandsL.Add(PlanBand(c, L, ctx, setback, sg,
                        m.Ya - g.D, m.Ya, m.Ya, m.Ya - g.D, sign, g, obstacles, inPaved,
                        strip: m.StripBelow ? strip : 0));
                if (m.High)
                    bandsL.Add(PlanBand(c, L, ctx, setback, sg,
                        m.Ya + g.A, m.Ya + g.A + g.D, m.Ya + g.A, m.Ya + g.A + g.D, sign, g, obstacles, inPaved,
                        strip: m.StripAbove ? strip : 0));
            }
            // With an empty grid list, each group of bands that meet back to back picks its own
            // best offset.
            LayBands(bandsL, new List<double[]>());

            // ---------------------------------------------------- dead ends --
            // A two-way aisle running past its last crossing ends blind: the
            // farthest bay of each row there becomes a turning head.
            int cpocket = 0;

            // Only two-way aisles get turning heads, because one-way aisles were already trimmed
            // to their crossings.
            if (sq)
                foreach (var sg in segs)
                {
                    if (!sg.Live || sg.Rows.Count == 0) continue;
                    double xLo = double.MaxValue, xHi = double.MinValue;
                    // The ends of the paving crossing this aisle; bays beyond either end have no
                    // way through.
                    foreach (var o in Crossings(sg, lives))
                    {
                        xLo = Math.Min(xLo, o[0]); xHi = Math.Max(xHi, o[1]);
                    }
                    // The lowest bay below the first crossing and the highest bay above the last
                    // one each become a turn. A count goes up once per end that got at least one.
                    if (TurnHead(sg, x => x < xLo - 1, true)) cpocket++;
                    if (TurnHead(sg, x => x > xHi + 1, false)) cpocket++;
                }
            L.C.DeadEnds = cpocket;
            // Only live aisles, with their signs and their rows, reach the layout.
            foreach (var sg in segs)
            {
                if (!sg.Live) continue;
                L.Aisles.Add(sg.Rect);
                L.AisleSign.Add(sg.Sign);
                foreach (var row in sg.Rows) L.Rows.Add(row);
            }

            // Strips are drawn between back-to-back rows that stand exactly the chosen width
            // apart.
            Strip(L, strip);
            L.Conns = conns; L.Throat = throat;
            // E.g. "60° rows, one-way aisles, a loop, no dead end, 2 cross aisles".
            L.Way = (sq ? "90° rows, two-way aisles" : ang + "° rows, one-way aisles")
                    + (cpocket > 0 ? ", " + cpocket + " dead end" + (cpocket == 1 ? "" : "s") + " with a turning head"
                                   : ", a loop, no dead end")
                    + (cross > 0 ? ", " + cross + " cross aisle" + (cross == 1 ? "" : "s") : "");
            return Finish(c, L);
        }

        internal static HashSet<int> StripGapSet(int every)
        {
            // Gaps fall every n modules, counting outward from module 0 both ways. For k < 0, -1-k
            // mirrors -1 onto 0, so with every 3 the set is {…, -7, -4, -1, 0, 3, 6, …}. Values
            // under 2 put a gap after every module, and only indices -100 to 99 are covered.
            int n = every >= 2 ? every : 1;
            var set = new HashSet<int>();
            for (int k = -100; k < 100; k++)
                if ((k >= 0 ? k : -1 - k) % n == 0) set.Add(k);
            return set;
        }

        internal static int RowsOf(List<Module> ms)
        {
            // Each module gives up to two rows, its Low one and its High one.
            return ms.Sum(x => (x.Low ? 1 : 0) + (x.High ? 1 : 0));
        }

        internal static int StripsOf(List<Module> ms)
        {
            // A strip is counted only where it really lies between rows: a module with an upper
            // row and a gap above it, followed by module K+1 with a lower row.
            return ms.Count(m => m.High && m.StripAbove && ms.Any(o => o.K == m.K + 1 && o.Low));
        }

        /// <summary>
        /// Lays the modules with strips between back to back rows, then
        /// widens the strips by whatever depth is left over when that keeps
        /// the same rows and strips.
        /// </summary>
        internal static List<Module> StripPlan(Func<HashSet<int>, double, double, List<Module>> modsOf,
            double strip, int every, double yLo, double yHi, double rowD, double aisleA, out double stripW)
        {
            // A strip of zero, a negative one or NaN gives a plan with no gaps; the negated test
            // catches NaN too. Otherwise the plan laid with gaps has its leftover depth shared
            // evenly among its strips.
            stripW = strip;
            if (!(strip > 0)) return modsOf(new HashSet<int>(), 0, 0);
            var gaps = StripGapSet(every);
            var mods = modsOf(gaps, strip, 0);
            int strips = StripsOf(mods);
            // Without any laid strip there is nothing to widen.
            if (strips == 0 || mods.Count == 0) return mods;
            Func<List<Module>, double> bottom = ms => ms.Min(m => m.Low ? m.Ya - rowD : m.Ya);
            Func<List<Module>, double> top = ms => ms.Max(m => m.High ? m.Ya + aisleA + rowD : m.Ya + aisleA);
            // Leftover depth is the region's depth less the plan's extent from its lowest row or
            // aisle to its highest.
            double spare = yHi - yLo - (top(mods) - bottom(mods));
            if (spare < 1) return mods;
            // For example, 3000 spare over 2 strips turns a 1000 strip into 2500.
            double wide = strip + spare / strips;
            int below = mods.Count(m => m.K < 0 && m.High && m.StripAbove && mods.Any(o => o.K == m.K + 1 && o.Low));
            // Widening strips below module 0 pushes the lower modules down by the extra per such
            // strip. The shift puts the widened plan's bottom back on yLo.
            double shift = yLo - (bottom(mods) - (wide - strip) * below);
            var wider = modsOf(gaps, wide, shift);
            // The wider plan is taken only if it lays the same rows and strips; otherwise the
            // narrow one and the asked width stand.
            if (RowsOf(wider) != RowsOf(mods) || StripsOf(wider) != strips) return mods;
            stripW = wide;
            return wider;
        }

        // ---------------------------------------------------- zones

        internal static CarParkLayout Zones(CarParkContext c, double theta, int ang, int phase)
        {
            // Lays the middle inside the ring's inner inset as back-to-back row pairs with an
            // aisle above each pair; index k counts pairs from the phase's start edge. The ring's
            // own rows, throat and bends come from Ring, and if Ring did not finish the plan is
            // refused with Ring's reason.
            var p = c.P;
            var L = New(c, theta, ang, "zones");
            L.Phase = phase;
            if (c.RingRows == null) return Refuse(L, c.RingWhy);
            if (c.RingThroat == null) return Refuse(L, "the entry reaches no aisle round the edge");
            var F = L.Frame;
            var O1 = c.O1R.To(F);
            var O2 = c.O2R.To(F);
            var g = BayGeo.Of(p, ang);
            L.Sin = g.Sin;
            bool sq = ang >= 90;
            double strip = Math.Max(0, c.Spec.StripEff);
            // Depth runs between the inner inset's bounds, with no setback, since the ring aisle
            // already lies outside.
            double yLo = O2.Y0, yHi = O2.Y1;
            double pitch = 2 * g.D + g.A;
            var throat = F.ToFrame(c.RingThroat);
            // The strip width and shift may be widened and moved by the step below. All the
            // closures read them live, so a change re-lays every position.
            double sw = strip, sh = 0;
            // Strip width after module k, and the base of module k's back to
            // back pair, counted from the edge the phase starts at.
            Func<HashSet<int>, int, double> sOf = (h, k) => h.Contains(k) ? sw : 0;
            Func<HashSet<int>, int, double> ybOf = (h, k) =>
            {
                // Phase 0 sets pair 0's base on yLo. Phase 1 puts pair 0's top against yHi. For
                // example, phase 0 with yLo 0, D 5000, A 6000 and strips of 1000 on pairs 0 and 2
                // gives yb(1) 17000 and yb(2) 33000.
                double y = sh + (phase == 0 ? yLo : yHi - 2 * g.D - sOf(h, 0));
                if (k >= 0)
                    for (int j = 0; j < k; j++) y += pitch + sOf(h, j);
                else
                    for (int j = k; j < 0; j++) y -= pitch + sOf(h, j);
                return y;
            };
            double start = phase == 0 ? yLo : yHi - 2 * g.D;
            // One spare pair each side. The range is worked out from the unwidened pitch.
            int kmin = (int)Math.Floor((yLo - start) / pitch) - 1;
            int kmax = (int)Math.Ceiling((yHi - start) / pitch) + 1;
            // The pair's lower row, from yb to yb+D, lies within the depth.
            Func<HashSet<int>, int, bool> downFits = (h, k) =>
            {
                double yb = ybOf(h, k);
                return yb >= yLo - 1e-6 && yb + g.D <= yHi + 1e-6;
            };
            // The pair's upper row, from yb+D+strip to yb+2D+strip, lies within the depth.
            Func<HashSet<int>, int, bool> upFits = (h, k) =>
            {
                double yb = ybOf(h, k), sk = sOf(h, k);
                return yb + g.D + sk >= yLo - 1e-6 && yb + 2 * g.D + sk <= yHi + 1e-6;
            };
            var has = new HashSet<int>();
            if (strip > 0)
            {
                // Unlike StripGapSet this counts |k| from pair 0, so with every 3 the strips sit
                // in pairs …, -3, 0, 3, ….
                int every = c.Spec.StripEvery >= 2 ? c.Spec.StripEvery : 1;
                for (int k = kmin; k <= kmax; k++)
                    if (Math.Abs(k) % every == 0) has.Add(k);
            }
            if (strip > 0)
            {
                // top, bottom, rows, strips, and whether the top and bottom
                // are a lone row facing the edge
                Func<double[]> extent = () =>
                {
                    double yTop = double.MinValue, yBot = double.MaxValue;
                    int rows = 0, strips = 0;
                    bool topRow = false, botRow = false;
                    for (int k = kmin; k <= kmax; k++)
                    {
                        double yb = ybOf(has, k), sk = sOf(has, k);
                        bool down = downFits(has, k), up = upFits(has, k);
                        if (down)
                        {
                            rows++;
                            // A lower row reaching highest sets the top flag, since its back faces
                            // up.
                            if (yb + g.D > yTop) { yTop = yb + g.D; topRow = true; }
                            yBot = Math.Min(yBot, yb);
                        }
                        if (up)
                        {
                            rows++;
                            yTop = Math.Max(yTop, yb + 2 * g.D + sk);
                            if (yb + g.D + sk < yBot) { yBot = yb + g.D + sk; botRow = true; }
                        }
                        if (down && up && sk > 0) strips++;
                        double ya = yb + 2 * g.D + sk;
                        if (ya >= yLo - 1e-6 && ya + g.A <= yHi + 1e-6)
                        {
                            // An aisle reaching the extreme clears the flag, as the extreme is
                            // then paving and not a row's back.
                            if (ya + g.A > yTop) { yTop = ya + g.A; topRow = false; }
                            if (ya < yBot) { yBot = ya; botRow = false; }
                        }
                    }
                    for (int k = kmin; k <= kmax; k++)
                    {
                        double yb = ybOf(has, k), sk = sOf(has, k);
                        // A partner row ending exactly at the extreme clears the flag as well.
                        if (upFits(has, k) && Math.Abs(yb + 2 * g.D + sk - yTop) < 1e-6) topRow = false;
                        if (downFits(has, k) && Math.Abs(yb - yBot) < 1e-6) botRow = false;
                    }
                    return new double[] { yTop, yBot, rows, strips, topRow ? 1 : 0, botRow ? 1 : 0 };
                };
                var e0 = extent();
                // The strips are widened only when some strip was laid and something fitted at
                // all.
                if (e0[3] > 0 && e0[0] > double.MinValue)
                {
                    double spareTop = yHi - e0[0], spareBot = e0[1] - yLo;
                    double spare = 0;
                    int share = (int)e0[3];
                    bool addTop = false, addBot = false;
                    // An edge gap too small for another row goes wholly into the strips. A gap
                    // behind a lone row that holds a row and a strip keeps one row's depth, and
                    // the rest counts as one more strip to widen, for the row added later against
                    // the edge.
                    if (spareTop < g.D - 1) spare += spareTop;
                    else if (e0[4] > 0 && spareTop - g.D >= strip)
                    {
                        spare += spareTop - g.D - strip;
                        share++;
                        addTop = true;
                    }
                    if (spareBot < g.D - 1) spare += spareBot;
                    else if (e0[5] > 0 && spareBot - g.D >= strip)
                    {
                        spare += spareBot - g.D - strip;
                        share++;
                        addBot = true;
                    }
                    if (spare >= 1)
                    {
                        // For example, 2000 spare shared by 2 gives a 1000 strip a width of 2000.
                        sw = strip + spare / share;
                        var e1 = extent();
                        // If widening pushed the plan past yHi or below yLo, the shift moves it
                        // back inside, and the extent is measured again.
                        sh = e1[0] > yHi + 1e-6 ? yHi - e1[0] : e1[1] < yLo - 1e-6 ? yLo - e1[1] : 0;
                        var e2 = extent();
                        double gapTop = yHi - g.D - e2[0], gapBot = e2[1] - g.D - yLo;
                        // The widened plan stands only with the same rows and strips, inside the
                        // depth, and with any edge gap set aside exactly one new strip wide;
                        // otherwise width and shift go back.
                        bool ok = e2[2] == e0[2] && e2[3] == e0[3]
                                  && e2[0] <= yHi + 0.001 && e2[1] >= yLo - 0.001
                                  && (!addTop || Math.Abs(gapTop - sw) < 1)
                                  && (!addBot || Math.Abs(gapBot - sw) < 1);
                        if (!ok) { sw = strip; sh = 0; }
                    }
                }
            }

            // Each band def holds y0, y1, front, back, the index of the aisle it faces (which sets
            // its sign) and its strip. The lower row faces aisle k-1 below the pair, and the upper
            // row faces aisle k above it.
            var segs = new List<Seg>();
            var bandDefs = new List<double[]>();
            for (int k = kmin; k <= kmax; k++)
            {
                double yb = ybOf(has, k), sk = sOf(has, k);
                if (downFits(has, k))
                    bandDefs.Add(new double[] { yb, yb + g.D, yb, yb + g.D, k - 1, sk });
                if (upFits(has, k))
                    bandDefs.Add(new double[] { yb + g.D + sk, yb + 2 * g.D + sk, yb + 2 * g.D + sk, yb + g.D + sk, k, sk });
                double ya = yb + 2 * g.D + sk;
                // The aisle above pair k is kept only when it fits whole. Its spans become
                // segments that are live from the start.
                if (ya >= yLo - 1e-6 && ya + g.A <= yHi + 1e-6)
                {
                    var m = new Module { Ya = ya, K = k };
                    foreach (var span in CarParkGeom.BandSpans(O2, ya, ya + g.A, 0))
                        if (span[1] - span[0] >= g.A)
                            segs.Add(new Seg
                            {
                                M = m, Lo = span[0], Hi = span[1], Y0 = ya, Y1 = ya + g.A, Live = true,
                                Sign = sq ? 0 : ((k % 2) + 2) % 2 == 0 ? 1 : -1
                            });
                }
            }
            var conns = new List<List<LayPt>>();
            // The ring flag makes each cross aisle run the whole band of the ring's outer aisle
            // edge, wherever it crosses at least one middle aisle, so it joins the ring aisle.
            int cross = CrossStrips(segs, conns, throat, O1.Transposed(), 0, g, p, true);
            L.C.CrossAisles = cross;
            CarParkMerge.Resolve(c, L, segs, conns, O2);
            var obstacles = new List<List<LayPt>>(conns) { throat };
            // The ring's bends are stored in world coordinates and are mapped into this frame.
            foreach (var bd in c.RingBends)
                L.Bends.Add(bd.Map(pt => F.ToFrame(pt)));
            L.Bends.AddRange(CarParkAisles.Connectors(segs, conns, O1, 0, p, c.Spec, sq));
            foreach (var bd in L.Bends)
                if (bd.Region != null && bd.Region.Count >= 3) obstacles.Add(bd.Region);
            KeepFills(L.Bends, O2, new List<List<LayPt>>(obstacles).Concat(segs.Select(x => x.Rect)));
            foreach (var bd in L.Bends)
                if (bd.Fill != null)
                {
                    obstacles.Add(bd.Fill);
                    L.Extra.Add(L.Frame.ToWorld(bd.Fill));
                }
            // Paving here is the ring aisle between the two insets, the middle aisles, and every
            // obstacle that is not a kept fill.
            Func<LayPt, bool> inPaved = pt =>
            {
                if (O1.Contains(pt) && !O2.Contains(pt)) return true;
                foreach (var sg in segs) if (InQuad(pt, sg.Rect)) return true;
                foreach (var q in obstacles)
                    if (InQuad(pt, q) && !L.Bends.Any(b => ReferenceEquals(b.Fill, q))) return true;
                return false;
            };
            // One shared sink collects every middle row, since these bands are not tied to a
            // single aisle.
            var sink = new Seg { Live = true };
            var bands = new List<Band>();
            var grids = new List<double[]>();
            foreach (var bd in bandDefs)
            {
                int k = (int)bd[4];
                int sign = 1;
                if (!sq) sign = ((k % 2) + 2) % 2 == 0 ? 1 : -1;
                bands.Add(PlanBand(c, L, O2, 0, null, bd[0], bd[1], bd[2], bd[3], sign, g,
                                   obstacles, inPaved, sink, true, bd[5]));
            }
            // The grid chosen for each group is recorded so that the edge rows below can reuse it.
            LayBands(bands, grids);

            // A row against the inner edge wherever a row's depth is left
            // above or below, on the grid of the nearest band.
            double top = double.MinValue, bot = double.MaxValue;
            foreach (var r in sink.Rows)
            {
                top = Math.Max(top, Math.Max(r.Front, r.Back));
                bot = Math.Min(bot, Math.Min(r.Front, r.Back));
            }
            foreach (var sg in segs)
            {
                top = Math.Max(top, sg.Y1); bot = Math.Min(bot, sg.Y0);
            }
            if (top > double.MinValue)
            {
                var more = new List<Band>();
                // A row whose front faces the ring aisle is added against the inset edge when a
                // row's depth is left there, within 1.
                if (yHi - top >= g.D - 1)
                    more.Add(PlanBand(c, L, O2, 0, null, yHi - g.D, yHi, yHi, yHi - g.D, 1, g,
                                      obstacles, inPaved, sink, true, sw));
                if (bot - yLo >= g.D - 1)
                    more.Add(PlanBand(c, L, O2, 0, null, yLo, yLo + g.D, yLo, yLo + g.D, 1, g,
                                      obstacles, inPaved, sink, true, sw));
                foreach (var b in more)
                {
                    // The extra row takes the grid of the nearest group within one pair plus a
                    // strip, so its bays line up with the row it stands back to back with.
                    double[] near = null;
                    foreach (var x in grids)
                        if (Math.Abs(x[0] - b.Key) < 2 * g.D + sw &&
                            (near == null || Math.Abs(x[0] - b.Key) < Math.Abs(near[0] - b.Key)))
                            near = x;
                    if (near != null) grids.Add(new[] { b.Key, near[1] });
                }
                LayBands(more, grids);
            }
            foreach (var r in sink.Rows) L.Rows.Add(r);
            foreach (var sg in segs)
            {
                L.Aisles.Add(sg.Rect);
                L.AisleSign.Add(sg.Sign);
            }
            // Each ring row is cloned, and its slot quads are mapped from world into this frame.
            foreach (var r in c.RingRows)
            {
                var copy = r.Clone();
                foreach (var sl in copy.Slots) sl.Q = F.ToFrame(sl.Q);
                L.EdgeRows.Add(copy);
            }
            Strip(L, sw);
            L.StripW = L.Strips.Count > 0 ? sw : 0;
            // Strips in the middle need back-to-back rows. If none were laid, the note says why.
            if (strip > 0 && L.Strips.Count == 0)
                L.StripNote = "Strip asked, none laid this way: no two rows stand back to back in the middle";
            L.Conns = conns;
            L.Throat = throat;
            L.RingOuter = F.ToFrame(c.O1);
            L.RingInner = F.ToFrame(c.O2);
            foreach (var isl in c.RingIslands) L.Extra.Add(isl);
            L.Turns = new List<string>(c.RingTurns);
            L.C.TurnBays = c.RingTurnBays;
            int merged = CarParkMerge.RingRows(c, L);
            foreach (var mt in L.Merged) mt.At = F.ToWorld(mt.At);
            L.Way = "a row round the edge behind a two-way aisle, fanned on its bends; the middle in "
                    + (sq ? "90° rows" : ang + "° rows on one-way aisles")
                    + (cross > 0 ? ", " + cross + " cross aisle" + (cross == 1 ? "" : "s") : "")
                    + (L.Merged.Count > 0
                        ? "; " + L.Merged.Count + " aisle" + (L.Merged.Count == 1 ? "" : "s")
                          + " meeting the ring at a narrow angle end at a cross aisle, the ring a row on its inner side ("
                          + merged + " bay" + (merged == 1 ? "" : "s") + ")"
                        : "");
            return Finish(c, L);
        }

        // ---------------------------------------------------- edge ring --
        // The row round the edge behind a two-way aisle: insets of the site
        // outline at the setback, a bay's depth and the aisle's width, bays
        // laid along the outer inset between its corners, and each ring
        // corner's turn banked as an island with what it cost.
        internal static void Ring(CarParkContext c)
        {
            // Builds the ring on the context: insets of the outline at the setback (O0), a bay
            // length in (O1) and an aisle further in (O2), then bends, a throat and one row of
            // bays per run of outline between corners. Any failure leaves RingWhy set and RingRows
            // null, which Zones refuses on.
            var p = c.P;
            double setback = c.Setback;
            double bL = p.BayL;
            double W = p.Aisle(90);
            if (c.Spec.Holes.Count > 0)
            {
                c.RingWhy = "a row round the edge is not laid round holes yet";
                return;
            }
            var outer = c.Site.Outer;
            c.O0 = Inset(outer, setback);
            c.O1 = Inset(outer, setback + bL);
            c.O2 = Inset(outer, setback + bL + W);
            // If any inset collapses, all three are cleared so that no part of the ring is left
            // behind.
            if (c.O0 == null || c.O1 == null || c.O2 == null)
            {
                c.RingWhy = "the outline is too tight for a row round its edge";
                c.O0 = c.O1 = c.O2 = null;
                return;
            }
            c.O1R = new CarParkRegion(c.O1, null);
            c.O2R = new CarParkRegion(c.O2, null);

            c.RingBends = CarParkAisles.Ring(c.O1, c.O2, W, c.Site, setback, p, c.Spec);
            // The ring's throat stops at the first point on the ring aisle, which lies inside O1
            // but outside O2.
            c.RingThroat = Throat(c.Outer, c.Em, c.En, c.Td, c.ThroatW, c.Diag,
                pt => c.O1R.Contains(pt) && !c.O2R.Contains(pt));
            var outline = c.O0;
            int n = outline.Count;
            bool ccw = CarParkGeom.SignedArea(outline) > 0;
            var curved = new bool[n];
            var runC = new double[n];
            int nC = 0;
            // A vertex whose direction turns by more than 20° is a corner.
            for (int i = 0; i < n; i++)
            {
                var prev = outline[(i - 1 + n) % n];
                var cen = outline[i];
                var nxt = outline[(i + 1) % n];
                var u0 = Borders.BorderGeom.Unit(cen - prev);
                var u1 = Borders.BorderGeom.Unit(nxt - cen);
                double turn = Math.Atan2(u0.Cross(u1), u0.Dot(u1));
                if (Math.Abs(turn) <= 20 * Math.PI / 180) continue;
                curved[i] = true;
                nC++;
                // At a corner turning with the outline's winding, each neighbouring run is cut
                // short by bL/tan(ext/2), where ext is the angle inside. For example, a 90° corner
                // gives tan 45° = 1, so a 5000 bay length trims 5000 from each side. Corners
                // turning the other way trim nothing.
                bool towards = ccw ? turn > 0 : turn < 0;
                double ext = Math.PI - Math.Abs(turn);
                runC[i] = towards ? bL / Math.Tan(ext / 2) : 0;
            }

            // The runs of outline between corners, with what each corner
            // takes off the run's ends.
            var runs = new List<List<LayPt>>();
            var bnds = new List<double[]>();
            // An outline with no corner is one closed run, with its first point repeated and no
            // trims.
            if (nC == 0)
            {
                var vert = new List<LayPt>(outline) { outline[0] };
                runs.Add(vert);
                bnds.Add(new double[] { 0, 0 });
            }
            else
            {
                // The runs start at the first corner and go from corner to corner round the
                // outline, each storing the trims of its two end corners.
                int start = 0;
                while (!curved[start]) start++;
                int i0 = start;
                do
                {
                    var pts = new List<LayPt> { outline[i0] };
                    int ix = (i0 + 1) % n;
                    while (true) { pts.Add(outline[ix]); if (curved[ix]) break; ix = (ix + 1) % n; }
                    runs.Add(pts);
                    bnds.Add(new[] { runC[i0], runC[ix] });
                    i0 = ix;
                } while (i0 != start);
            }
            int turnSign = ccw ? 1 : -1;

            // One row per run, between its corners.
            var placed = new List<List<LayPt>>();
            c.RingRows = new List<CarParkRow>();
            c.RingIslands = new List<List<LayPt>>();
            c.RingTurns = new List<string>();
            c.RingTurnBays = 0;
            // The tips of ring bends become islands straight away.
            foreach (var bd in c.RingBends)
                if (bd.Tip != null && bd.Tip.Count >= 3) c.RingIslands.Add(bd.Tip);
            // Each ring corner collects the bays it takes and counts them.
            var corners = new List<AisleBend>();
            foreach (var bd in c.RingBends)
                if (bd.Kind == "ring corner" && bd.Corner != null) corners.Add(bd);
            var detailsC = new Dictionary<AisleBend, List<IList<LayPt>>>();
            // Each ring corner starts its pieces with its own corner shape, and its cost counts
            // the bays its turn takes.
            foreach (var bd in corners)
            {
                bd.Cost = 0;
                detailsC[bd] = new List<IList<LayPt>> { bd.Corner };
            }
            for (int ri = 0; ri < runs.Count; ri++)
            {
                // A run too short after both trims gives no arc and no row.
                var arc = Cut(runs[ri], bnds[ri][0], bnds[ri][1]);
                if (arc == null) continue;
                var row = new CarParkRow { Curve = true, W = p.BayW };
                var slots = CurveBays.Lay(arc, bL, turnSign, p, 0, false);
                foreach (var sl in slots)
                {
                    // A bay reaching into a corner belongs to that corner.
                    AisleBend detail = null;
                    // A slot reaching more than 50 into a corner, at either of its front corners,
                    // is handed to that corner. Its area joins the corner's island, cut round the
                    // throat where they overlap, and bays and skips add to the turn's cost.
                    foreach (var d in corners)
                        if (Math.Max(CarParkAisles.CornerDepth(d, sl.Q[0]),
                                     CarParkAisles.CornerDepth(d, sl.Q[1])) > 50)
                        { detail = d; break; }
                    if (detail != null)
                    {
                        if (c.RingThroat == null || !CarParkGeom.QuadsOverlap(sl.Q, c.RingThroat, 5))
                            detailsC[detail].Add(sl.Q);
                        else
                            foreach (var part in CarParkScreens.Cut(
                                    new List<List<LayPt>> { sl.Q }, c.RingThroat))
                                detailsC[detail].Add(part);
                        if (sl.T == "bay" || sl.T == "skip") detail.Cost++;
                        continue;
                    }
                    // A bay in the entry's throat becomes island around it.
                    if (c.RingThroat != null && CarParkGeom.QuadsOverlap(sl.Q, c.RingThroat, 5))
                    {
                        // A slot in the throat becomes island outside the throat, unless it is a
                        // skip or lies outside the site.
                        if (sl.T != "skip"
                            && QuadOk(c.Site, sl.Q, setback - 200))
                            c.RingIslands.AddRange(CarParkScreens.Cut(
                                new List<List<LayPt>> { sl.Q }, c.RingThroat));
                        continue;
                    }
                    if (InBend(sl.Q, c.RingBends, true)) continue;
                    // The tolerance is 200 inside the setback, and outline vertices within 200 of
                    // the slot's edge are allowed.
                    bool slotOk = QuadOk(c.Site, sl.Q, setback - 200, 200);
                    // A failing or clashing bay is dropped. A skip always stays in the row, marked
                    // skipgone when it does not fit or overlaps a placed bay.
                    if (sl.T != "skip" && !slotOk) continue;
                    bool clash = false;
                    if (slotOk) foreach (var t in placed)
                        if (CarParkGeom.QuadsOverlap(sl.Q, t, 5)) { clash = true; break; }
                    if (clash && sl.T != "skip") continue;
                    if (slotOk && !clash) placed.Add(sl.Q);
                    else sl.T = "skipgone";
                    row.Slots.Add(sl);
                }
                EveryNAlong(row.Slots, c.Every);
                // A run ending at a trimming corner leaves a piece between the last slot's back
                // and the arc's end. That piece is kept as island when it fits the site and misses
                // every placed bay.
                if (slots.Count > 0 && bnds[ri][1] > 0)
                {
                    // What is left between the last bay and the run's end is
                    // kept as island when it fits.
                    var last = slots[slots.Count - 1];
                    var end = arc[arc.Count - 1];
                    if (CarParkGeom.Dist(last.Q[2], end) > 1)
                    {
                        var endTurn = new List<LayPt>
                            { last.Q[1], end + (last.Q[1] - last.Q[2]), end, last.Q[2] };
                        if (QuadOk(c.Site, endTurn, setback - 200)
                            && !placed.Any(t => CarParkGeom.QuadsOverlap(endTurn, t, 5)))
                        {
                            var parts = c.RingThroat != null
                                ? CarParkScreens.Cut(
                                    new List<List<LayPt>> { endTurn },
                                    c.RingThroat)
                                : new List<List<LayPt>> { endTurn };
                            c.RingIslands.AddRange(parts);
                        }
                    }
                }
                if (row.Slots.Count > 0) c.RingRows.Add(row);
            }
            // Each corner's pieces joined into islands, the corner named by
            // where it lies and what its turn cost.
            var centroid = CarParkGeom.Centroid(outer);
            foreach (var bd in corners)
            {
                var details = detailsC[bd];
                // For each trimming corner at this bend, where the vertex of O1 lies within 1 of
                // the bend, the corner square is added. It runs from the outline vertex along both
                // trimmed runs to the O1 vertex.
                for (int i = 0; i < n; i++)
                {
                    if (!curved[i] || runC[i] <= 0) continue;
                    if (CarParkGeom.Dist(c.O1[i], bd.At) > 1) continue;
                    var v = outline[i];
                    var u0 = Borders.BorderGeom.Unit(outline[i] - outline[(i - 1 + n) % n]);
                    var u1 = Borders.BorderGeom.Unit(outline[(i + 1) % n] - outline[i]);
                    details.Add(new List<LayPt> { v, v + u1 * runC[i], c.O1[i], v - u0 * runC[i] });
                }
                // Pieces touching the throat are dropped. The rest are joined, and the islands go
                // on largest first.
                if (c.RingThroat != null)
                    details = details.Where(q => !CarParkGeom.Overlap(q, c.RingThroat, 5)).ToList();
                var splits = CarParkIslands.Union(details, 2);
                if (splits.Count == 0) continue;
                splits.Sort((x, y) => CarParkGeom.Area(y).CompareTo(CarParkGeom.Area(x)));
                c.RingIslands.AddRange(splits);
                // The corner is named by its direction from the outline's centroid, and its cost
                // is added to the plan's total.
                bd.Where = CarParkScreens.Short(bd.At - centroid);
                c.RingTurnBays += bd.Cost;
                c.RingTurns.Add("the turn at the " + bd.Where + " corner: "
                    + bd.Cost + " bay" + (bd.Cost == 1 ? "" : "s"));
            }
        }

        /// <summary>
        /// The things a plan shares once its rows are laid: the entry's
        /// screens, bays filled back in, islands, accessible, charging and
        /// family bays nearest the door, rooms and spurs, and the count.
        /// </summary>
        internal static CarParkLayout Finish(CarParkContext c, CarParkLayout L)
        {
            // The steps run in order on the same rows: screens, end fills, aligning back-to-back
            // islands, refilling, thinning, pockets, accessible and other bays, numbering, rooms
            // and spurs, then the count. Each step's count is added to Way.
            var p = c.P;
            var F = L.Frame;
            var door = F.ToFrame(c.Door);

            // Screens are cut round the throat, which is mapped back to world coordinates.
            if (c.Screens != null && c.Screens.Count > 0)
                L.Extra.AddRange(CarParkScreens.Cut(c.Screens,
                    L.Throat != null ? F.ToWorld(L.Throat) : null));

            int added = CarParkFill.Ends(c, L);
            if (added > 0) L.Way += ", " + added + " more bay" + (added == 1 ? "" : "s") + " at the row ends";

            // Back to back rows put their islands opposite each other.
            AlignDoubleRows(L.Rows, c.Every,
                            L.StripW > 0 ? L.StripW : Math.Max(0, c.Spec.StripEff));
            if (L.C.TurnBays > 0)
                L.Way += ", the turns at the corners took " + L.C.TurnBays
                       + " bay" + (L.C.TurnBays == 1 ? "" : "s");
            L.C.Filled = CarParkFill.Again(c, L);
            L.C.Filled -= CarParkMerge.Wedges(c, L);

            // Counts bays in fill rows. The drop across ThinBehind and Pockets is taken off
            // Filled; for example, 12 before and 10 after takes off 2.
            int Filled() => L.Rows.Where(x => x.Fill).Sum(x => x.Slots.Count(sl => CarParkTypes.IsBay(sl.T)));
            int beforeFill = Filled();
            L.C.ThinBehind = CarParkFill.ThinBehind(c, L);
            int boxed = CarParkFill.Pockets(c, L);
            L.C.Boxed = boxed;
            L.C.Filled -= beforeFill - Filled();
            if (boxed > 0) L.Way += ", " + boxed + " bay" + (boxed == 1 ? "" : "s") + " out of an island's notch";
            if (L.C.ThinBehind > 0)
                L.Way += ", " + L.C.ThinBehind + " bay" + (L.C.ThinBehind == 1 ? "" : "s") + " removed: the strip behind "
                       + (L.C.ThinBehind == 1 ? "it" : "them") + " under "
                       + (((c.P != null && c.P["island_min"] > 0) ? c.P["island_min"] : 1500) / 1000.0)
                           .ToString("0.00", CultureInfo.InvariantCulture);
            if (L.C.Filled > 0) L.Way += ", " + L.C.Filled + " more bay" + (L.C.Filled == 1 ? "" : "s") + " where the rows left room";


            var rows = L.Rows;
            // A negative asked value means automatic: the need comes from the total of bays.
            int asked = c.Spec.Accessible >= 0 ? c.Spec.Accessible : -1;
            List<CarParkRow> bestR = null;
            int placed = 0, needed = 0;
            int lo = asked >= 0 ? asked : NeedOf(CountAll(rows, L.EdgeRows), p);
            // Placing accessible groups changes the total, which changes the need. Each pass
            // therefore starts from fresh clones, places at the last need, recounts, and repeats
            // at the new need up to 4 times. A fixed count, enough placed, or a need that did not
            // grow ends it.
            for (int pass = 0; pass < 4; pass++)
            {
                var tr = new List<CarParkRow>();
                foreach (var r in rows) tr.Add(r.Clone());
                var te = new List<CarParkRow>();
                foreach (var r in L.EdgeRows) te.Add(r.Clone());
                bestR = tr;
                placed = PlaceAccessible(tr, lo, door, p, L.Sin, c.Spec);
                Assign(tr, te, "ev", c.Spec.Ev, door);
                Assign(tr, te, "fam", c.Spec.Family, door);
                int got = CountAll(tr, te);
                needed = NeedOf(got, p);
                L.EdgeRowsAssigned = te;
                if (asked >= 0 || placed >= needed || lo >= needed) break;
                lo = needed;
            }
            // Placing more accessible bays than needed may lower the total:
            // one more pass at the lower need, kept when it is enough.
            if (asked < 0 && placed > needed)
            {
                var tr = new List<CarParkRow>();
                foreach (var r in rows) tr.Add(r.Clone());
                var te = new List<CarParkRow>();
                foreach (var r in L.EdgeRows) te.Add(r.Clone());
                int again = PlaceAccessible(tr, needed, door, p, L.Sin, c.Spec);
                Assign(tr, te, "ev", c.Spec.Ev, door);
                Assign(tr, te, "fam", c.Spec.Family, door);
                int needAgain = NeedOf(CountAll(tr, te), p);
                if (again >= needAgain)
                {
                    bestR = tr;
                    L.EdgeRowsAssigned = te;
                    placed = again;
                    needed = needAgain;
                }
            }
            L.EdgeRows = L.EdgeRowsAssigned ?? L.EdgeRows;
            L.Rows = bestR;
            L.AccPlaced = placed;
            L.AccNeed = needed;

            // Rows are numbered and split into pieces before rooms are filled. Rooms and each
            // round of RoomsBack change the rows, so both steps run again after them, with at most
            // 4 rounds back.
            CarParkCount.Number(L, p);
            L.SiteF = c.Outer != null ? c.Outer.To(F) : null;
            CarParkCount.Pieces(c, L);

            int rooms = CarParkFill.Rooms(c, L);
            if (rooms > 0)
            {
                CarParkCount.Number(L, p);
                CarParkCount.Pieces(c, L);
                for (int guard = 0; guard < 4; guard++)
                {
                    int back = CarParkFill.RoomsBack(c, L);
                    if (back == 0) break;
                    rooms -= back;
                    CarParkCount.Number(L, p);
                    CarParkCount.Pieces(c, L);
                }
            }

            if (rooms > 0)
                L.Way += ", " + rooms + " more bay" + (rooms == 1 ? "" : "s") + " in rooms left to island";
            int spur = CarParkSpur.Spurs(c, L);
            if (spur > 0) { CarParkCount.Number(L, p); CarParkCount.Pieces(c, L); L.Way += ", " + spur + " more bay" + (spur == 1 ? "" : "s") + " on short aisles into rooms only the ring reaches"; }

            CarParkCount.Count(L);
            // A plan with no bay at all is refused, even after every fill.
            if (L.C.All == 0) return Refuse(L, "no bay fits this way");
            L.Ok = true;
            return L;
        }

        private static int NeedOf(int total, CarParkProfile p)
        {
            // The share is rounded up, and at least 1 is asked once there is any bay. The 1e-9
            // stops an exact product from rounding up: 100 × 0.05 gives 5, while 101 × 0.05 = 5.05
            // gives 6.
            if (total <= 0) return 0;
            return Math.Max(1, (int)Math.Ceiling(total * p["acc_share"] - 1e-9));
        }

        private static int CountAll(List<CarParkRow> rows, List<CarParkRow> edge)
        {
            // Plain, accessible, charging and family bays count, from both the middle and the edge
            // rows.
            int n = 0;
            foreach (var list in new[] { rows, edge })
                foreach (var r in list)
                    n += r.CountOf("bay") + r.CountOf("acc") + r.CountOf("ev") + r.CountOf("fam");
            return n;
        }

        /// <summary>
        /// Places groups of accessible bays in straight rows, nearest the
        /// door first, largest group first; returns how many were placed.
        /// </summary>
        private static int PlaceAccessible(List<CarParkRow> rows, int want, LayPt door, CarParkProfile p,
                                           double sin, CarParkSpec spec = null)
        {
            // Greedy: the largest group still wanted is tried first, shrinking to 1, and each
            // placed group restarts the search. The loop stops when a full round places nothing.
            int placed = 0;
            while (placed < want)
            {
                bool done = false;
                for (int n = want - placed; n >= 1 && !done; n--)
                {
                    var parts = RowBuilder.AccParts(n, sin, p, spec);
                    // The group's width is snapped to the grid of one bay's width along the row,
                    // BayW/sin. Span is how many plain slots it replaces; e.g. a width of 7500
                    // with 2500 bays spans 3.
                    double w = RowBuilder.OnGrid(parts, p.BayW / sin);
                    int span = Math.Max(n, (int)Math.Round(w / (p.BayW / sin)));
                    var cands = new List<KeyValuePair<double, KeyValuePair<CarParkRow, int>>>();
                    foreach (var r in rows)
                    {
                        // Only straight rows with slots and no gaps between slots are used.
                        if (r.Curve || r.Slots.Count == 0 || Gapped(r)) continue;
                        double need = w;
                        // The row must still reach no further than its end less the end margin,
                        // and less the lean on angled rows, once the group and all its non-bay
                        // slots are laid from its first slot.
                        double room = r.B - r.EndMin - (r.S > 0 ? r.Lean : 0);
                        foreach (var sl in r.Slots)
                            if (sl.T != "bay") need += sl.Q[1].X - sl.Q[0].X;
                        if (r.Slots[0].Q[0].X + need > room + 1e-6) continue;
                        for (int s = 0; s + span <= r.Slots.Count; s++)
                        {
                            bool free = true;
                            for (int v = s; v < s + span; v++)
                                if (r.Slots[v].T != "bay") { free = false; break; }
                            if (!free) continue;
                            var mid = (r.Slots[s].Q[0] + r.Slots[s + span - 1].Q[1]) * 0.5;
                            cands.Add(new KeyValuePair<double, KeyValuePair<CarParkRow, int>>(
                                CarParkGeom.Dist(mid, door), new KeyValuePair<CarParkRow, int>(r, s)));
                        }
                    }
                    // Candidates are tried by distance from the middle of the replaced slots to
                    // the door, nearest first.
                    cands.Sort((x, y) => x.Key.CompareTo(y.Key));
                    foreach (var cand in cands)
                    {
                        var r = cand.Value.Key;
                        int s = cand.Value.Value;
                        var items = new List<RowItem>();
                        // The row is rebuilt as items, with earlier groups kept whole through
                        // their parts.
                        foreach (var sl in r.Slots)
                            items.Add(sl.T == "accg" ? GroupItem(sl) : new RowItem(sl.T, sl.Q[1].X - sl.Q[0].X, null));
                        items.RemoveRange(s, span);
                        items.Insert(s, new RowItem("accg", w, parts));
                        var before = r.Clone();
                        if (RowBuilder.Relay(r, items) < 0) continue;
                        int now = r.Slots.Count(x => x.T == "accg");
                        int was = before.Slots.Count(x => x.T == "accg");
                        // A relay that did not add a group puts the row's slots and ends back as
                        // they were.
                        if (now <= was)
                        {
                            r.Slots = before.Slots;
                            r.Ends = before.Ends;
                        }
                        else
                        {
                            placed += n;
                            done = true;
                            break;
                        }
                    }
                }
                if (!done) break;
            }
            return placed;
        }

        /// <summary>
        /// Back to back rows: the shorter row takes the islands of the longer
        /// one where they overlap, then gets islands of its own every
        /// <paramref name="every"/> bays and loses bays left alone between
        /// islands. Returns how many slots changed.
        /// </summary>
        internal static int AlignDoubleRows(List<CarParkRow> rows, int every, double strip)
        {
            // Only straight, non-fill rows made of bays and islands take part.
            if (rows == null || every <= 0) return 0;
            var plain = rows.Where(r => !r.Curve && !r.Fill && r.Slots.Count > 0
                                        && r.Slots.All(s => s.Q != null && (s.T == "bay" || s.T == "island"))).ToList();
            Func<CarParkSlot, double> backX = s => Math.Min(s.Q[2].X, s.Q[3].X);
            var pairs = new List<KeyValuePair<CarParkRow, CarParkRow>>();
            foreach (var lo in plain)
            {
                // A downward-facing row pairs with an upward-facing one whose back stands within
                // the strip (±1) above. They must overlap by at least 1000 and have equal bay
                // widths.
                if (lo.Front >= lo.Back) continue;
                foreach (var hi in plain)
                {
                    if (hi.Front <= hi.Back) continue;
                    double gap = hi.Back - lo.Back;
                    if (gap < -1 || gap > strip + 1) continue;
                    double a = Math.Max(lo.A, hi.A);
                    if (Math.Min(lo.B, hi.B) - a < 1000 || Math.Abs(lo.W - hi.W) > 1) continue;
                    pairs.Add(new KeyValuePair<CarParkRow, CarParkRow>(lo, hi));
                }
            }
            int changed = 0;
            var done = new HashSet<CarParkRow>();
            // Pairs with the longest rows go first. The row with more slots leads, and each
            // follower changes only once.
            foreach (var pr in pairs.OrderByDescending(x => Math.Max(x.Key.Slots.Count, x.Value.Slots.Count)))
            {
                var lead = pr.Key.Slots.Count >= pr.Value.Slots.Count ? pr.Key : pr.Value;
                var follow = ReferenceEquals(lead, pr.Key) ? pr.Value : pr.Key;
                if (done.Contains(follow)) continue;
                var isl = lead.Slots.Where(s => s.T == "island").Select(backX).ToList();
                double x0 = backX(lead.Slots[0]), x1 = backX(lead.Slots[lead.Slots.Count - 1]);
                foreach (var sl in follow.Slots)
                {
                    double bx = backX(sl);
                    if (bx < x0 - 1 || bx > x1 + 1) continue;
                    // Within the lead's range, a follower slot whose back lies within 10 of a lead
                    // island becomes island; otherwise it becomes bay.
                    string t = isl.Any(x => Math.Abs(x - bx) < 10) ? "island" : "bay";
                    if (sl.T != t) { sl.T = t; changed++; }
                }
                int i = 0;
                while (i < follow.Slots.Count)
                {
                    if (follow.Slots[i].T != "bay") { i++; continue; }
                    int j = i;
                    while (j < follow.Slots.Count && follow.Slots[j].T == "bay") j++;
                    // Runs of bays longer than every get islands marked by the same rule as new
                    // rows.
                    if (j - i > every)
                    {
                        var mark = RowBuilder.EveryN(j - i, every);
                        for (int k = i; k < j; k++)
                            if (mark[k - i]) { follow.Slots[k].T = "island"; changed++; }
                    }
                    i = j;
                }
                for (int k = 0; k < follow.Slots.Count; k++)
                {
                    if (follow.Slots[k].T != "bay") continue;
                    bool before = k == 0 || follow.Slots[k - 1].T == "island";
                    bool after = k == follow.Slots.Count - 1 || follow.Slots[k + 1].T == "island";
                    bool any = (k > 0 && follow.Slots[k - 1].T == "island")
                               || (k < follow.Slots.Count - 1 && follow.Slots[k + 1].T == "island");
                    // A lone bay between two islands, or between an island and the row's end,
                    // becomes island as well.
                    if (before && after && any) { follow.Slots[k].T = "island"; changed++; }
                }
                done.Add(follow);
            }
            return changed;
        }

        /// <summary>An island every <paramref name="every"/> bays along each run of touching bays.</summary>
        internal static void EveryNAlong(List<CarParkSlot> slots, int every)
        {
            // Bays touch when the next one starts within 20 of where the last one ends. Each
            // touching run is marked on its own, so gaps restart the count.
            if (every <= 0 || slots == null) return;
            int i = 0;
            while (i < slots.Count)
            {
                if (slots[i].T != "bay") { i++; continue; }
                int j = i + 1;
                while (j < slots.Count && slots[j].T == "bay" && slots[j].Q != null && slots[j - 1].Q != null
                       && CarParkGeom.Dist(slots[j - 1].Q[1], slots[j].Q[0]) < 20)
                    j++;
                var mark = RowBuilder.EveryN(j - i, every);
                for (int k = i; k < j; k++)
                    if (mark[k - i]) slots[k].T = "island";
                i = j;
            }
        }

        private static bool Gapped(CarParkRow r)
        {
            // Slots more than 1 apart along X mean a gap in the row.
            for (int i = 0; i + 1 < r.Slots.Count; i++)
                if (r.Slots[i + 1].Q[0].X - r.Slots[i].Q[1].X > 1) return true;
            return false;
        }

        private static RowItem GroupItem(CarParkSlot sl)
        {
            // Rebuilds a placed accessible group as an item from its parts' widths, so that Relay
            // can lay it again unchanged.
            var parts = new List<RowItem>();
            double w = 0;
            foreach (var s in sl.Parts)
            {
                double sw = s.Q[1].X - s.Q[0].X;
                parts.Add(new RowItem(s.T, sw, null));
                w += sw;
            }
            return new RowItem("accg", w, parts);
        }

        /// <summary>The <paramref name="count"/> plain bays nearest the door become <paramref name="t"/>.</summary>
        private static void Assign(List<CarParkRow> rows, List<CarParkRow> edge, string t, int count, LayPt door)
        {
            if (count <= 0) return;
            // Plain bays from the middle and edge rows are ranked together by the distance from
            // their centre to the door.
            var free = new List<KeyValuePair<double, CarParkSlot>>();
            foreach (var list in new[] { rows, edge })
                foreach (var r in list)
                    foreach (var sl in r.Slots)
                        if (sl.T == "bay")
                            free.Add(new KeyValuePair<double, CarParkSlot>(
                                CarParkGeom.Dist(CarParkGeom.Centroid(sl.Q), door), sl));
            free.Sort((a, b) => a.Key.CompareTo(b.Key));
            for (int i = 0; i < free.Count && i < count; i++) free[i].Value.T = t;
        }

        private static CarParkLayout New(CarParkContext c, double theta, int ang, string family)
        {
            // The frame turns by theta about the site's centroid. The name leaves out the angle
            // for 90° rows.
            return new CarParkLayout
            {
                ThetaDeg = theta,
                Angle = ang,
                Family = family,
                Frame = new CarParkFrame(CarParkGeom.Centroid(c.Site.Outer), theta),
                Name = family == "one"
                    ? "All " + (ang >= 90 ? "" : ang + "° One-Way ") + DirName(theta)
                    : "Zones · Edge Rows + Middle " + (ang >= 90 ? "" : ang + "° ") + DirName(theta)
            };
        }

        public static string DirName(double theta)
        {
            // Folds theta into 0 to 180, so -30 gives 150, "at 150°", while 175 counts as within
            // 10 of East–West.
            double a = (theta % 180 + 180) % 180;
            if (a < 10 || a > 170) return "East–West";
            if (Math.Abs(a - 90) < 10) return "North–South";
            return "at " + Math.Round(a).ToString(CultureInfo.InvariantCulture) + "°";
        }

        /// <summary>The strips between back to back straight rows <paramref name="S"/> apart.</summary>
        private static void Strip(CarParkLayout L, double S)
        {
            L.Strips = new List<List<LayPt>>();
            if (S <= 0) return;
            foreach (var lo in L.Rows)
            {
                // A downward-facing row pairs with an upward-facing row whose back stands S above
                // its back (±1), where they overlap by 1000 or more.
                if (lo.Curve || lo.Front >= lo.Back) continue;
                foreach (var hi in L.Rows)
                {
                    if (hi.Curve || hi.Front <= hi.Back || Math.Abs(hi.Back - lo.Back - S) > 1) continue;
                    double a = Math.Max(lo.A, hi.A), b = Math.Min(lo.B, hi.B);
                    if (b - a < 1000) continue;
                    L.Strips.Add(CarParkGeom.Rect(a, lo.Back, b, hi.Back));
                }
            }
        }

        /// <summary>
        /// Keeps a bend's fill only where it lies within the region and clear
        /// of paving and of fills already kept; a fill crossing paving is
        /// first clipped back to the side its centre lies on.
        /// </summary>
        private static void KeepFills(List<AisleBend> bends, CarParkRegion R, IEnumerable<List<LayPt>> paving)
        {
            // Solid shapes are the paving given plus every bend region, and only shapes of at
            // least 3 points count.
            var solid = paving.Where(q => q != null && q.Count >= 3).ToList();
            foreach (var bd in bends)
                if (bd.Region != null && bd.Region.Count >= 3) solid.Add(bd.Region);
            var kept = new List<List<LayPt>>();
            foreach (var bd in bends)
            {
                if (bd.Fill == null) continue;
                // A fill must lie in the region, or within 5 of its edge, at every vertex.
                bool ok = bd.Fill.All(v => R.Contains(v) || R.DistToEdge(v) < 5);
                if (ok)
                    foreach (var q in solid)
                    {
                        // For each solid it overlaps, other than its own bend's region, the fill
                        // is clipped back to the side of that solid where its centroid lies. A
                        // centroid inside the solid's box leaves the fill as it is.
                        if (ReferenceEquals(q, bd.Region) || !CarParkGeom.BoxesMeet(q, bd.Fill, 0)
                            || !CarParkGeom.Overlap(q, bd.Fill, 5)) continue;
                        CarParkGeom.Box(q, out double qx0, out double qy0, out double qx1, out double qy1);
                        CarParkGeom.Box(bd.Fill, out double fx0, out double fy0, out double fx1, out double fy1);
                        var cen = CarParkGeom.Centroid(bd.Fill);
                        List<LayPt> cut = null;
                        if (cen.X < qx0) cut = CarParkLeftovers.Clip(bd.Fill, fx0 - 1, fy0 - 1, qx0, fy1 + 1);
                        else if (cen.X > qx1) cut = CarParkLeftovers.Clip(bd.Fill, qx1, fy0 - 1, fx1 + 1, fy1 + 1);
                        else if (cen.Y < qy0) cut = CarParkLeftovers.Clip(bd.Fill, fx0 - 1, fy0 - 1, fx1 + 1, qy0);
                        else if (cen.Y > qy1) cut = CarParkLeftovers.Clip(bd.Fill, fx0 - 1, qy1, fx1 + 1, fy1 + 1);
                        if (cut != null) bd.Fill = cut;
                    }
                // A fill still overlapping a solid, or a fill kept earlier, is dropped. Earlier
                // bends therefore win over later ones.
                if (ok)
                    foreach (var q in solid)
                        if (!ReferenceEquals(q, bd.Region) && CarParkGeom.BoxesMeet(q, bd.Fill, 0)
                            && CarParkGeom.Overlap(q, bd.Fill, 5))
                        { ok = false; break; }
                if (ok)
                    foreach (var q in kept)
                        if (CarParkGeom.BoxesMeet(q, bd.Fill, 0) && CarParkGeom.Overlap(q, bd.Fill, 5))
                        { ok = false; break; }
                if (ok) kept.Add(bd.Fill);
                else bd.Fill = null;
            }
        }

        private static CarParkLayout Refuse(CarParkLayout L, string why)
        {
            L.Ok = false;
            L.Why = why;
            return L;
        }

        internal static bool InBend(IList<LayPt> q, List<AisleBend> bends, bool cornersOnly = false)
        {
            if (bends == null) return false;
            foreach (var b in bends)
            {
                // cornersOnly lets bays stand on the ring's curves but not on its corners.
                if (cornersOnly && b.Kind == "ring curve") continue;
                if (b.Region != null && b.Region.Count >= 3 && CarParkGeom.BoxesMeet(q, b.Region, 0)
                    && CarParkGeom.Overlap(q, b.Region, 5))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A band of bays between <paramref name="y0"/> and <paramref name="y1"/>:
        /// its free runs along the aisle and the check each slot must pass,
        /// fitting the region and opening onto paving.
        /// </summary>
        private static Band PlanBand(CarParkContext c, CarParkLayout L, CarParkRegion R, double s, Seg sg,
            double y0, double y1, double front, double back, int S, BayGeo g, List<List<LayPt>> obstacles,
            Func<LayPt, bool> inPaved, Seg sink = null, bool noSeg = false, double strip = 0)
        {
            // The region's free spans in the slab, at setback s, are limited to the aisle's own
            // span unless noSeg is set. Obstacles met within the slab, shrunk by 1, are cut out
            // with 1 to spare.
            var spans = CarParkGeom.BandSpans(R, y0, y1, s);
            if (!noSeg)
                spans = CarParkGeom.Intersect(spans, new List<double[]> { new[] { sg.Lo, sg.Hi } });
            foreach (var q in obstacles)
                if (CarParkGeom.XRangeInSlab(q, y0 + 1, y1 - 1, out double x0, out double x1))
                    spans = CarParkGeom.Subtract(spans, x0 - 1, x1 + 1);
            var proto = new CarParkRow { Front = front, Back = back, S = S, W = g.W, Lean = g.Lean, EndMin = g.EndMin };
            // +1 when the front is above the back, so the test point lies beyond the front.
            double dir = front > back ? 1 : -1;
            Func<CarParkSlot, bool> ok = sl =>
            {
                // A slot must fit the region to 2 inside the setback, and the point 300 beyond the
                // middle of its front edge must be paving.
                if (!QuadOk(R, sl.Q, s - 2)) return false;
                var mid = (sl.Q[0] + sl.Q[1]) * 0.5;
                return inPaved(new LayPt(mid.X, mid.Y + dir * 300));
            };
            var band = new Band { Proto = proto, Ok = ok, Target = (sink ?? sg).Rows, Every = c.Every };
            // The key moves each back half a strip toward the strip, so rows back to back across a
            // strip share one. For example, backs 5000 and 6000 with a 1000 strip both key 5500.
            band.Key = back + (front < back ? 1 : -1) * Math.Max(0, strip) / 2;
            foreach (var span in spans)
                if (span[1] - span[0] >= 2 * g.EndMin + g.Lean + g.W - 1e-6)
                    band.Runs.Add(span);
            return band;
        }

        /// <summary>
        /// Lays the bands, grouping those whose backs meet so that they share
        /// one bay grid: a known grid when one is given for the group, else
        /// the offset that fits the most bays.
        /// </summary>
        private static void LayBands(List<Band> bands, List<double[]> grids)
        {
            var groups = new List<List<Band>>();
            foreach (var b in bands)
            {
                if (b.Runs.Count == 0) continue;
                // Bands with keys within 2 share one group, and so one grid.
                var grp = groups.FirstOrDefault(x => Math.Abs(x[0].Key - b.Key) < 2);
                if (grp == null) groups.Add(grp = new List<Band>());
                grp.Add(b);
            }
            foreach (var gp in groups)
            {
                double w = gp[0].Proto.W;
                double grid = double.NaN;
                // A grid already recorded for this key is reused.
                var known = grids.FirstOrDefault(x => Math.Abs(x[0] - gp[0].Key) < 2);
                if (known != null) grid = known[1];
                else
                {
                    var cands = new List<double>();
                    foreach (var b in gp)
                        foreach (var run in b.Runs.OrderByDescending(x => x[1] - x[0]))
                        {
                            // Candidate offsets align the grid to each run's left or right end,
                            // longest runs first.
                            cands.Add(RowBuilder.GridLeft(b.Proto, run[0]));
                            cands.Add(RowBuilder.GridRight(b.Proto, run[1]));
                        }
                    int best = -1;
                    foreach (double cd in cands)
                    {
                        double off = (cd % w + w) % w;
                        int n = 0;
                        foreach (var b in gp)
                            foreach (var run in b.Runs)
                                n += RowBuilder.GridCount(b.Proto, run[0], run[1], off);
                        // The offset that fits the most bays over the whole group wins, and the
                        // first candidate keeps ties.
                        if (n > best) { best = n; grid = off; }
                    }
                    grids.Add(new[] { gp[0].Key, grid });
                }
                foreach (var b in gp)
                    foreach (var run in b.Runs)
                        LayRun(b.Proto, run[0], run[1], b.Ok, b.Target, b.Every, 0, grid);
            }
        }

        /// <summary>
        /// Builds a row over [a, b]; where slots fail the check the run is
        /// split around them and tried again, three levels deep, after which
        /// the failing slots are simply dropped.
        /// </summary>
        private static void LayRun(CarParkRow proto, double a, double b, Func<CarParkSlot, bool> ok,
                                   List<CarParkRow> outRows, int every, int depth, double grid = double.NaN)
        {
            // Each run is built from a fresh clone of the prototype.
            var row = proto.Clone();
            row.Slots = new List<CarParkSlot>();
            row.Ends = new List<List<LayPt>>();
            RowBuilder.Build(row, a, b, every, grid);
            if (row.Slots.Count == 0) return;
            // A run giving fewer than two slots that are not islands is dropped.
            if (row.Slots.Count(x => x.T != "island") < 2) return;
            var bad = new List<double[]>();
            foreach (var sl in row.Slots)
                if (!ok(sl))
                {
                    CarParkGeom.Box(sl.Q, out double x0, out double y0, out double x1, out double y1);
                    bad.Add(new[] { x0, x1 });
                }
            if (bad.Count == 0)
            {
                outRows.Add(row);
                return;
            }
            // After three splits the failing slots are dropped. End islands are trimmed off, and
            // the row is kept only with two or more slots that are not islands.
            if (depth >= 3)
            {
                row.Slots.RemoveAll(sl => !ok(sl));
                while (row.Slots.Count > 0 && row.Slots[row.Slots.Count - 1].T == "island")
                    row.Slots.RemoveAt(row.Slots.Count - 1);
                while (row.Slots.Count > 0 && row.Slots[0].T == "island")
                    row.Slots.RemoveAt(0);
                if (row.Slots.Count(x => x.T != "island") >= 2)
                {
                    RowBuilder.SetEnds(row);
                    outRows.Add(row);
                }
                return;
            }
            // The failing slots' X ranges are cut out, and each long enough piece is laid again
            // one level deeper on the same grid.
            var left = new List<double[]> { new[] { a, b } };
            foreach (var o in bad) left = CarParkGeom.Subtract(left, o[0], o[1]);
            foreach (var span in left)
                if (span[1] - span[0] >= 2 * row.EndMin + row.Lean + row.W - 1e-6)
                    LayRun(proto, span[0], span[1], ok, outRows, every, depth + 1, grid);
        }

        /// <summary>
        /// Whether a quad lies in the region: corners and edge midpoints
        /// inside (or within the tolerance of the edge when the setback is
        /// not positive), at least <paramref name="s"/> from the edge, and no
        /// outline vertex inside it unless within <paramref name="cut"/> of
        /// its edge.
        /// </summary>
        internal static bool QuadOk(CarParkRegion R, List<LayPt> q, double s, double cut = 0)
        {
            int n = q.Count;
            // Only when the setback is not positive may points lie outside within a tolerance:
            // cut, or 1 at least.
            double tol = s <= 0 ? Math.Max(1, cut) : 0;
            for (int i = 0; i < n; i++)
            {
                var v = q[i];
                var mid = (q[i] + q[(i + 1) % n]) * 0.5;
                if ((!R.Contains(v) && !(R.DistToEdge(v) < tol)) || (!R.Contains(mid) && !(R.DistToEdge(mid) < tol)))
                    return false;
                if (s > 0 && (R.DistToEdge(v) < s || R.DistToEdge(mid) < s)) return false;
            }
            CarParkGeom.Box(q, out double x0, out double y0, out double x1, out double y1);
            // No vertex of any region loop may lie inside the quad, unless it is within cut of the
            // quad's edge.
            foreach (var loop in R.Loops())
                foreach (var v in loop)
                    if (v.X > x0 && v.X < x1 && v.Y > y0 && v.Y < y1 && CarParkGeom.InPoly(v, q)
                        && !(cut > 0 && EdgeDist(v, q) < cut))
                        return false;
            return true;
        }

        private static double EdgeDist(LayPt v, List<LayPt> q)
        {
            double d = double.MaxValue;
            for (int i = 0; i < q.Count; i++)
                d = Math.Min(d, CarParkGeom.SegDist(v, q[i], q[(i + 1) % q.Count]));
            return d;
        }

        private static bool InQuad(LayPt pt, List<LayPt> q)
        {
            // The box test comes first, as a cheap reject before the polygon test.
            CarParkGeom.Box(q, out double x0, out double y0, out double x1, out double y1);
            if (pt.X < x0 || pt.X > x1 || pt.Y < y0 || pt.Y > y1) return false;
            return CarParkGeom.InPoly(pt, q);
        }

        private static bool InRects(LayPt pt, List<Seg> segs, List<List<LayPt>> conns)
        {
            // Aisles are axis-aligned in the frame, so their ranges are tested directly.
            foreach (var sg in segs)
                if (pt.X >= sg.Lo && pt.X <= sg.Hi && pt.Y >= sg.Y0 && pt.Y <= sg.Y1) return true;
            foreach (var q in conns)
                if (InQuad(pt, q)) return true;
            return false;
        }

        private static bool HasRect(List<List<LayPt>> conns, List<LayPt> q)
        {
            // Two links are the same when their first and third corners lie within 1.
            foreach (var r in conns)
                if (CarParkGeom.Dist(r[0], q[0]) < 1 && CarParkGeom.Dist(r[2], q[2]) < 1) return true;
            return false;
        }

        /// <summary>
        /// The entry's throat: a strip of the entry's width running in from
        /// the entry point until it reaches paving, or null.
        /// </summary>
        internal static List<LayPt> Throat(CarParkRegion R, LayPt em, LayPt n, LayPt td, double w, double diag,
                                           Func<LayPt, bool> paved)
        {
            // Steps inward 100 at a time from the entry, up to twice the diagonal. The strip stops
            // 100 past the first paved point; for example, a first paved point at 1200 gives a
            // reach of 1300. Past 1000, leaving the region ends the search with null.
            var a = em - td * (w / 2);
            var b = em + td * (w / 2);
            for (double t = 100; t <= diag * 2; t += 100)
            {
                var pt = em + n * t;
                if (paved(pt))
                {
                    double reach = t + 100;
                    return new List<LayPt> { a, b, b + n * reach, a + n * reach };
                }
                if (t > 1000 && !R.Contains(pt)) break;
            }
            return null;
        }

        private static List<LayPt> Connector(CarParkRegion R, double s, double lo, double hi,
                                             double y0, double y1, double A, bool left)
        {
            // The link is moved inward from the chosen end in steps of 250, up to 4000 or until it
            // would leave the overlap. It must sit with its edges inside the region, 2 short of
            // the setback.
            for (double off = 0; off <= 4000; off += 250)
            {
                double x = left ? lo + off : hi - A - off;
                if (x < lo - 1e-6 || x + A > hi + 1e-6) break;
                var r = CarParkGeom.Rect(x, y0, x + A, y1);
                if (EdgesInside(R, r, s - 2)) return r;
            }
            return null;
        }

        private static bool EdgesInside(CarParkRegion R, List<LayPt> q, double s)
        {
            // Each edge is sampled at most 500 apart, ends included. A 1200 edge gives 3 steps and
            // 4 points.
            for (int i = 0; i < q.Count; i++)
            {
                var a = q[i];
                var b = q[(i + 1) % q.Count];
                double len = CarParkGeom.Dist(a, b);
                int steps = Math.Max(1, (int)Math.Ceiling(len / 500));
                for (int k = 0; k <= steps; k++)
                {
                    var pt = a + (b - a) * ((double)k / steps);
                    if (!R.Contains(pt) || (s > 0 && R.DistToEdge(pt) < s)) return false;
                }
            }
            return true;
        }

        /// <summary>The aisles reachable from the throat through aisles and joins.</summary>
        private static HashSet<Seg> Connected(List<Seg> segs, List<List<LayPt>> conns, List<LayPt> throat)
        {
            // Depth-first from the throat over every quad overlapping another, with a margin of
            // -1. Links are passed through but are not returned.
            var reached = new HashSet<Seg>();
            var quads = new List<List<LayPt>>();
            var owner = new List<Seg>();
            foreach (var sg in segs) { quads.Add(sg.Rect); owner.Add(sg); }
            foreach (var q in conns) { quads.Add(q); owner.Add(null); }
            quads.Add(throat);
            owner.Add(null);
            var seen = new bool[quads.Count];
            var stack = new Stack<int>();
            stack.Push(quads.Count - 1);
            seen[quads.Count - 1] = true;
            while (stack.Count > 0)
            {
                int j = stack.Pop();
                if (owner[j] != null) reached.Add(owner[j]);
                for (int k = 0; k < quads.Count; k++)
                    if (!seen[k] && CarParkGeom.QuadsOverlap(quads[j], quads[k], -1))
                    {
                        seen[k] = true;
                        stack.Push(k);
                    }
            }
            return reached;
        }

        /// <summary>Where the given shapes cross an aisle, as x ranges.</summary>
        private static List<double[]> Crossings(Seg sg, List<List<LayPt>> obstacles)
        {
            // Only shapes met within the aisle's slab, shrunk by 1, and overlapping its X range
            // within 1 count.
            var res = new List<double[]>();
            foreach (var q in obstacles)
                if (CarParkGeom.XRangeInSlab(q, sg.Y0 + 1, sg.Y1 - 1, out double x0, out double x1)
                    && !(x1 < sg.Lo - 1) && !(x0 > sg.Hi + 1))
                    res.Add(new[] { x0, x1 });
            return res;
        }

        /// <summary>
        /// Cross aisles at even spacing wherever an uninterrupted row would
        /// hold more bays than the profile allows; returns how many were added.
        /// </summary>
        private static int CrossStrips(List<Seg> segs, List<List<LayPt>> conns, List<LayPt> throat,
                                       CarParkRegion RT, double s, BayGeo g, CarParkProfile p, bool ring,
                                       double edge = 0)
        {
            // The longest free stretch of any aisle, measured in bays, between links and the
            // throat.
            int maxRun = p.CrossAisleBays;
            int longest = 0;
            double lo = double.MaxValue, hi = double.MinValue;
            var cuts = new List<List<LayPt>>(conns) { throat };
            foreach (var sg in segs)
            {
                lo = Math.Min(lo, sg.Lo);
                hi = Math.Max(hi, sg.Hi);
                var free = new List<double[]> { new[] { sg.Lo, sg.Hi } };
                foreach (var o in Crossings(sg, cuts)) free = CarParkGeom.Subtract(free, o[0], o[1]);
                foreach (var f in free)
                    longest = Math.Max(longest, RowBuilder.BayCount(f[1] - f[0], 0, g.EndMin, g.W));
            }
            if (longest <= maxRun || hi <= lo) return 0;
            double width = p.Aisle(90) + 2 * edge;
            // Cross aisles are spaced evenly at r/(count+1) of the spread. For example, a spread
            // from 0 to 100000 with 20 bays of 2500 allowed gives ceil(2) - 1 = 1, one at 50000.
            int count = Math.Max(1, (int)Math.Ceiling((hi - lo) / (maxRun * g.W)) - 1);
            int made = 0;
            for (int r = 1; r <= count; r++)
            {
                double xm = lo + (hi - lo) * r / (count + 1);
                double x0 = xm - width / 2, x1 = xm + width / 2;
                foreach (var band in CarParkGeom.BandSpans(RT, x0, x1, s))
                {
                    double y0 = double.MaxValue, y1 = double.MinValue;
                    int n = 0;
                    foreach (var sg in segs)
                        if (sg.Y0 >= band[0] - 1 && sg.Y1 <= band[1] + 1 && sg.Lo <= x0 && sg.Hi >= x1)
                        {
                            y0 = Math.Min(y0, sg.Y0);
                            y1 = Math.Max(y1, sg.Y1);
                            n++;
                        }
                    // In the ring, a cross aisle spans the whole band once it crosses one aisle.
                    // In a full site, it spans only from the lowest to the highest aisle it
                    // crosses, and needs two of them.
                    if (ring)
                    {
                        if (n >= 1)
                        {
                            conns.Add(CarParkGeom.Rect(x0, band[0], x1, band[1]));
                            made++;
                        }
                    }
                    else if (n >= 2)
                    {
                        conns.Add(CarParkGeom.Rect(x0, y0, x1, y1));
                        made++;
                    }
                }
            }
            return made;
        }

        /// <summary>
        /// In each row of the aisle, the bay farthest out among those beyond
        /// the last crossing becomes a turning head.
        /// </summary>
        private static bool TurnHead(Seg sg, Func<double, bool> beyond, bool lowEnd)
        {
            bool any = false;
            foreach (var row in sg.Rows)
            {
                CarParkSlot tip = null;
                foreach (var s in row.Slots)
                {
                    // Only plain bays can become turns. The one farthest toward the given end
                    // among those beyond the crossing wins.
                    if (s.T != "bay") continue;
                    double x = (s.Q[0].X + s.Q[1].X) / 2;
                    if (!beyond(x)) continue;
                    if (tip != null)
                    {
                        double tx = (tip.Q[0].X + tip.Q[1].X) / 2;
                        if (!(lowEnd ? x < tx : x > tx)) continue;
                    }
                    tip = s;
                }
                if (tip != null)
                {
                    tip.T = "turn";
                    any = true;
                }
            }
            return any;
        }

        /// <summary>The outline offset inwards by <paramref name="d"/>, or null where it collapses.</summary>
        private static List<LayPt> Inset(List<LayPt> site, double d)
        {
            var ds = new double[site.Count];
            for (int i = 0; i < ds.Length; i++) ds[i] = d;
            // Every edge is offset by the same distance.
            var o = Borders.BorderGeom.Offset(site, ds, false);
            // An inset that collapses, crosses itself, flips its winding, does not shrink, or
            // pokes outside the outline is taken as null.
            if (o.Count < 3 || CarParkGeom.SelfIntersects(o)) return null;
            double a0 = CarParkGeom.SignedArea(site), a1 = CarParkGeom.SignedArea(o);
            if (Math.Sign(a0) != Math.Sign(a1) || Math.Abs(a1) >= Math.Abs(a0)) return null;
            foreach (var v in o)
                if (!CarParkGeom.InPoly(v, site)) return null;
            return o;
        }

        /// <summary>The polyline with <paramref name="a"/> cut off its start and <paramref name="b"/> off its end.</summary>
        private static List<LayPt> Cut(List<LayPt> pts, double a, double b)
        {
            // For example, a polyline 10000 long with 2000 and 3000 cut keeps the part from 2000
            // to 7000. Cuts leaving under 1 give null.
            double len = 0;
            for (int i = 1; i < pts.Count; i++) len += CarParkGeom.Dist(pts[i - 1], pts[i]);
            if (len - a - b < 1) return null;
            var res = new List<LayPt>();
            double run = 0, from = a, to = len - b;
            for (int i = 1; i < pts.Count; i++)
            {
                var p0 = pts[i - 1];
                var p1 = pts[i];
                double sl = CarParkGeom.Dist(p0, p1);
                double at = run;
                run += sl;
                if (run < from || at > to || sl <= 0) continue;
                double t0 = Math.Max(0, (from - at) / sl);
                double t1 = Math.Min(1, (to - at) / sl);
                var q0 = p0 + (p1 - p0) * t0;
                var q1 = p0 + (p1 - p0) * t1;
                // Points closer than 1e-6 to the last kept one are not added twice.
                if (res.Count == 0 || CarParkGeom.Dist(res[res.Count - 1], q0) > 1e-6) res.Add(q0);
                res.Add(q1);
            }
            return res.Count < 2 ? null : res;
        }

        /// <summary>
        /// A planned band of one row: its prototype row, the check each slot must pass, the list
        /// its rows go to, the key that groups back-to-back bands onto one grid, the island spacing
        /// and the free runs to lay.
        /// </summary>
        internal sealed class Band
        {
            public CarParkRow Proto;
            public Func<CarParkSlot, bool> Ok;
            public List<CarParkRow> Target;
            public double Key;
            public int Every;
            public List<double[]> Runs = new List<double[]>();
        }
    }
}
