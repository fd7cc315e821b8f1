using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Annotation.Tidy
{
    internal static partial class TE
    {
        // v4.0.1: a run whose extent exceeds lim is cut at ClumpCut.LongestMiddle, and each
        // half is split again until it fits.
        private static List<List<Anc>> SplitLong(List<Anc> ms, double lim)
        {
            // A NaN or non-positive limit disables splitting. The same happens for runs of fewer
            // than 3, which are never cut.
            if (!(lim > 0) || ms.Count < 3) return new List<List<Anc>> { ms };
            double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
            foreach (var m in ms) { x0 = Math.Min(x0, m.X); y0 = Math.Min(y0, m.Y); x1 = Math.Max(x1, m.X); y1 = Math.Max(y1, m.Y); }
            // If the bounding-box diagonal fits the limit, every pair of members fits, so the run
            // is returned whole without ordering it.
            if (Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)) <= lim) return new List<List<Anc>> { ms };
            var chain = OrderChain(ms);
            var gaps = new List<double>();
            for (int i = 0; i + 1 < chain.Count; i++)
                gaps.Add(G.Dist(chain[i].X, chain[i].Y, chain[i + 1].X, chain[i + 1].Y));
            int cut = ClumpCut.LongestMiddle(gaps);   // the first half ends on vertex 'cut'
            // Vertex 'cut' closes the first half, so the two ranges cover the chain exactly once.
            // Each half is recursed until its diagonal fits or it drops below 3 members.
            var outp = SplitLong(chain.GetRange(0, cut + 1), lim);
            outp.AddRange(SplitLong(chain.GetRange(cut + 1, chain.Count - cut - 1), lim));
            return outp;
        }

        // step 0 -- merge blocks of the same code into ONE group target.
        // v3.9.22: members are chained (no complete-graph closure): two blocks join when they
        // lie within ratio*(r1+r2) of each other.
        internal static List<Tgt> GroupSame(Ctx c, List<Tgt> list)
        {
            var ck = c.O.Clumps;
            double ratio = ck != null ? ck.Ratio : 2.0;
            var lines = list.FindAll(t => t.Kind == "block");
            var keep = list.FindAll(t => t.Kind != "block");
            var parent = new int[lines.Count];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            Func<int, int> root = null;
            root = (i) => Root(parent, i);
            for (int i = 0; i < lines.Count; i++)
                for (int j = i + 1; j < lines.Count; j++)
                {
                    var a = lines[i]; var b = lines[j];
                    if (a.Code != b.Code) continue;
                    // Joining is transitive through union-find, so A-B and B-C in range put A and
                    // C in one group even when A and C are far apart.
                    if (G.Dist(a.X, a.Y, b.X, b.Y) <= ratio * (a.R + b.R))
                        parent[root(i)] = root(j);
                }
            var roots = new List<int>();
            var by = new Dictionary<int, List<Tgt>>();
            for (int i = 0; i < lines.Count; i++)
            {
                int r = root(i);
                List<Tgt> g;
                if (!by.TryGetValue(r, out g)) { g = new List<Tgt>(); by[r] = g; roots.Add(r); }
                g.Add(lines[i]);
            }
            // v3.9.24: apply the clump cap to the chain itself
            var groups = new List<List<Tgt>>();
            foreach (var r in roots)
            {
                var g = by[r];
                if (ck == null) { groups.Add(g); continue; }
                var byAnc = new Dictionary<Anc, Tgt>();
                var pts = new List<Anc>();
                // Each member is keyed by its first anchor so runs can be mapped back to targets.
                // Two blocks sharing the same Anc instance would collapse into one entry.
                foreach (var t in g) { var a = t.Anchors[0]; byAnc[a] = t; pts.Add(a); }
                foreach (var run in SplitLong(pts, ck.Split))
                    groups.Add(run.ConvertAll(a => byAnc[a]));
            }
            foreach (var g in groups)
            {
                // Singletons, and runs shorter than the clump minimum, go back as separate blocks
                // rather than becoming a group.
                if (g.Count == 1 || (ck != null && g.Count < ck.Min)) { keep.AddRange(g); continue; }
                var chain = OrderChain(g.ConvertAll(t => t.Anchors[0]));
                double sx = 0, sy = 0; foreach (var t in g) { sx += t.X; sy += t.Y; }
                var names = chain.ConvertAll(m => m.Id);
                var tg = new Tgt
                {
                    Id = "G:" + string.Join("+", names.ToArray()), Code = g[0].Code, Kind = "group",
                    X = sx / g.Count, Y = sy / g.Count, R = 0,
                    Members = chain, Anchors = Ends(chain), Qty = g.Count,
                    Wire = new List<Pt[]> { chain.ConvertAll(m => new Pt(m.X, m.Y)).ToArray() },
                    BBox = BoxOfAnc(chain)
                };
                foreach (var t in g) tg.Own.Add(t.Id);
                keep.Add(tg);
            }
            return keep;
        }
        internal static List<Anc> Ends(List<Anc> chain)
        {
            // With 2 or fewer members, the chain itself is returned (the same list, not a copy)
            // and serves as the anchors.
            if (chain == null || chain.Count <= 2) return chain;
            return new List<Anc> { chain[0], chain[chain.Count - 1] };
        }
        internal static BoxD BoxOfAnc(List<Anc> a)
        {
            double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
            foreach (var m in a) { x0 = Math.Min(x0, m.X - m.R); y0 = Math.Min(y0, m.Y - m.R); x1 = Math.Max(x1, m.X + m.R); y1 = Math.Max(y1, m.Y + m.R); }
            return new BoxD(x0, y0, x1, y1);
        }

        // the caller's raw shape -> the engine's internal Tgt
        internal static Tgt NormTarget(Ctx c, TidyTarget t)
        {
            if (t.Kind == TidyKind.Area)
            {
                List<Anc> anchors, pole; AreaAnchors(c, t.Rings, out anchors, out Anc core, out pole);
                var pts = new List<Pt>(); foreach (var r in t.Rings) pts.AddRange(r);
                return new Tgt
                {
                    Id = t.Id, Code = t.Code, Kind = "area",
                    X = core.X, Y = core.Y, R = 0, Poly = t.Rings, Anchors = anchors,
                    EdgeAnchors = pole,
                    Pole = core, Qty = 1, BBox = G.BBoxOf(pts, 0), Src = t
                };
            }
            if (t.Kind == TidyKind.Group && t.Members != null && t.Members.Count > 0)
            {
                var ms = t.Members.ConvertAll(m => new Anc { X = m.X, Y = m.Y, R = m.R, Id = m.Id });
                double sx = 0, sy = 0;
                foreach (var m in ms) { sx += m.X; sy += m.Y; }
                // v3.9.26: an authoritative chain decides where the group is BRIDGED
                var ends = Ends(ms);
                if (t.Edge != null && t.Edge.Count > 0)
                {
                    var byId = new Dictionary<string, Anc>(StringComparer.Ordinal);
                    // Only the first member with a given id is kept, so duplicate ids resolve to
                    // the earliest member.
                    foreach (var m in ms) if (m.Id != null && !byId.ContainsKey(m.Id)) byId[m.Id] = m;
                    var ch = new List<Anc>();
                    foreach (var e in t.Edge) { Anc a; if (e != null && e.Id != null && byId.TryGetValue(e.Id, out a)) ch.Add(a); }
                    // Edge ids not found among the members are skipped. If none match, the group
                    // keeps the chain ends as its anchors.
                    if (ch.Count > 0) ends = ch;
                }
                var tg = new Tgt
                {
                    Id = t.Id, Code = t.Code, Kind = "group",
                    X = sx / ms.Count, Y = sy / ms.Count, R = 0,
                    Members = ms, Anchors = ends, Qty = ms.Count,
                    Wire = t.Wire, BBox = BoxOfAnc(ms), Src = t
                };
                foreach (var m in ms) tg.Own.Add(m.Id);
                return tg;
            }
            var an = new Anc { X = t.X, Y = t.Y, R = t.R, Id = t.Id };
            return new Tgt { Id = t.Id, Code = t.Code, Kind = "block", X = t.X, Y = t.Y, R = t.R,
                             Members = new List<Anc> { an }, Anchors = new List<Anc> { an },
                             Qty = 1, BBox = BoxOfAnc(new List<Anc> { an }), Src = t, Own = { t.Id } };
        }
        private static List<Tgt> BuildTargets(Ctx c, List<TidyTarget> raw)
        {
            var ts = raw.ConvertAll(t => NormTarget(c, t));
            if (c.O.Group) ts = GroupSame(c, ts);
            return ts;
        }

        internal static double BaseAngle(Ctx c)
        {
            var lad = c.O.Ladder;
            return lad != null && lad.Angle.HasValue ? G.Clamp(lad.Angle.Value, 0, 90) : 45;
        }
        internal static bool NeverBend(Ctx c) { return c != null && c.O != null && c.O.Ladder != null && c.O.Ladder.Never; }

        // v3.9.17: what Never permits: the configured angle in its four sides (b, 180-b, 180+b,
        // 360-b), nothing in between.
        internal static double[] AllowedAngles(Ctx c)
        {
            double b = BaseAngle(c);
            return new[] { b, 180 - b, 180 + b, 360 - b };
        }
        internal static bool AngleOk(Ctx c, double deg)
        {
            if (!NeverBend(c)) return true;
            foreach (var a in AllowedAngles(c))
            {
                // MostlyEqualAngles(.05): the difference deg-a normalised to [-180,180)
                var d = ((deg - a) % 360 + 540) % 360 - 180;
                if (Math.Abs(d) <= BendTolDeg) return true;
            }
            return false;
        }
        // is this final approach a bend the mode forbids?  A == K takes the horizontal
        // direction of the side.
        internal static bool Bent(Ctx c, Pt A, Pt K, int side)
        {
            if (!NeverBend(c)) return false;
            double dx = K.X - A.X, dy = K.Y - A.Y;
            // For a zero-length approach, the horizontal direction of the side stands in for the
            // angle. Under a Never base angle other than 0, a zero-length approach on either side
            // is therefore reported as bent.
            double ang = Math.Sqrt(dx * dx + dy * dy) > 1e-9
                ? Math.Atan2(dy, dx) * 180 / Math.PI
                : (side >= 0 ? 0.0 : 180.0);
            return !AngleOk(c, ang);
        }

        // The directions worth trying: the configured angle's four sides, then a sweep
        // (coarse then fine steps, 30 and 15 degrees unless configured); duplicates drop out.
        // v3.9.16: NEVER mode collapses the sweep to the allowed angles themselves.
        internal static List<double> SweepDegs(Ctx c)
        {
            var outp = new List<double>();
            Action<double> push = (d) =>
            {
                // This folds negative and over-360 inputs into [0,360) before the duplicate check.
                // For example, -45 becomes 315, so it matches the allowed angle 360-b when b is
                // 45.
                d = ((d % 360) + 360) % 360;
                foreach (var k in outp)
                    if (Math.Abs(((d - k) % 360 + 540) % 360 - 180) < 1e-6) return;
                outp.Add(d);
            };
            foreach (var a in AllowedAngles(c)) push(a);
            // Under Never the sweep is skipped entirely, so only the four allowed sides are
            // returned. With b=0 or b=90, pairs of them coincide and push drops the duplicates,
            // leaving two directions.
            if (NeverBend(c)) return outp;
            var lad = c.O != null ? c.O.Ladder : null;
            double[] steps = { (lad != null && lad.Coarse > 0) ? lad.Coarse : 30, (lad != null && lad.Fine > 0) ? lad.Fine : 15 };
            foreach (var step in steps)
                for (double a = 0; a < 360 - 1e-9; a += Math.Max(1, step)) push(a);
            return outp;
        }

        // The stub reaches to try, nearest the preferred stub first: from min(LFrom, stub) up to
        // max(Cap, stub) in `tries` equal steps.  The preferred stub ALWAYS comes first.
        internal static List<double> RangeReaches(Ctx c)
        {
            var lad = c.O != null ? c.O.Ladder : null;
            double pref = c.Stub, a = Math.Min(c.LFrom, pref), b = Math.Max(c.Cap, pref);
            int tries = Math.Max(1, (lad != null && lad.Tries > 0) ? lad.Tries : 4);
            // pref is added before the loop and the sort is stable, so the preferred stub stays
            // first even when a grid reach ties with it at distance zero.
            var outp = new List<double> { pref };
            for (int k = 0; k <= tries; k++)
            {
                double reach = a + (b - a) * k / tries;
                // The duplicate tolerance scales with the upper bound b, so equal reaches computed
                // at large plan scales still merge. Reaches of zero or less are never added, but
                // pref is kept even if it is not positive.
                if (reach > 0 && !outp.Exists(r => Math.Abs(r - reach) < 1e-9 * Math.Max(1, b)))
                    outp.Add(reach);
            }
            G.StableSort(outp, (x, y) => Math.Abs(x - pref).CompareTo(Math.Abs(y - pref)));
            return outp;
        }

        // a committed tag's final approach (anchor to bend) under Never; a kept tag is never bent
        internal static bool Bent(Ctx c, TTag t)
        {
            if (!NeverBend(c) || t == null || t.Kept || t.Leader == null || t.Leader.Count < 2) return false;
            var K = t.Leader[0]; var A = t.Leader[t.Leader.Count - 2]; var P = t.Leader[t.Leader.Count - 1];
            // The side comes from the landing's direction, K relative to A. With a vertical
            // landing it falls back to the tag's side, then to +1.
            int side = Math.Abs(K.X - A.X) > 1e-12 ? (K.X > A.X ? 1 : -1) : (t.Side != 0 ? t.Side : 1);
            // This checks the approach from the anchor P to the bend A, which is the last segment
            // of [E,K,A].
            return Bent(c, P, A, side);
        }

        internal static double RTol(Ctx c) { return 0.005 * c.M; }
        internal static double LTol(Ctx c) { return 0.001 * c.M; }

        internal static bool IsStacked(TTag t) { return t.Gathered || t.Stack != null; }
        // the visible stub: the leader's reach beyond the anchor radius (0 for an area)
        internal static double StubOf(TTag t)
        {
            return TidyEngine.ReachOf(t.Leader, t.Target.Kind == "area" ? 0 : t.Anchor.R);
        }
        internal static double LandOf(TTag t)
        {
            return t.Land > 0 ? t.Land : G.Dist(t.Leader[0], t.Leader[1]);
        }
        // range breaches of one stub/landing pair; none when the range check is off
        internal static int RangeBreaks(Ctx c, double stub, double land, bool stacked)
        {
            return RangeBreaks(c, stub, land, stacked, 1);
        }
        internal static int RangeBreaks(Ctx c, double stub, double land, bool stacked, double capMul)
        {
            if (!c.Range) return 0;
            double ck;
            bool noReach, tooLong, notLand;
            TidyEngine.Judge(stub, land, stacked, c.LFrom, c.Cap * capMul, c.LandMax,
                             RTol(c), LTol(c),
                             out ck, out noReach, out tooLong, out notLand);
            // For stacked tags, failing to reach is not counted, so only length and landing
            // breaches remain.
            if (stacked) return (tooLong ? 1 : 0) + (notLand ? 1 : 0);
            return (noReach ? 1 : 0) + (tooLong ? 1 : 0) + (notLand ? 1 : 0);
        }

        // ---- the paper for one assembled head ------------------------------
        internal static Bub BubAt(Ctx c, double x, double y, string owner = null)
        {
            // v3.9.5: the target's own per-tag sizing, never the whole plan's widest tag
            double w;
            // The per-tag width replaces the plan width only when it is wider. Such a wide bubble
            // is always drawn square-cornered.
            if (owner != null && c.Ink != null && c.Ink.TryGetValue(owner, out w) && w > c.HW)
                return new Bub { X = x, Y = y + c.Dy, HW = w, HH = c.HH, Round = false, Owner = owner };
            return new Bub { X = x, Y = y + c.Dy, HW = c.HW, HH = c.HH, Round = c.Round, Owner = owner };
        }

        internal static Hits FpHits(Ctx c, Bub fp, Tgt t, double slack)
        {
            var h = new Hits();
            var b = c.B;
            double x0, y0, x1, y1;
            fp.Box(out x0, out y0, out x1, out y1);
            if (x0 < b.X0 - 1e-9 || x1 > b.X1 + 1e-9 || y0 < b.Y0 - 1e-9 || y1 > b.Y1 + 1e-9) h.Hard++;
            // v3.9.14: a crown counts only when it reaches deeper than the slack into the gap
            double pad = Math.Max(0, c.Gap - Math.Min(0, slack));
            foreach (var cw in NearC(c, x0 - pad, y0 - pad, x1 + pad, y1 + pad))
            {
                var g = G.GapCircle(fp, cw.X, cw.Y, cw.R);
                var depth = c.Gap - g;
                if (depth > slack) { h.Crowns++; if (depth > h.Depth) h.Depth = depth; }
                // A clearance more negative than 5% of D counts as actually covering the crown, in
                // addition to crowding it.
                if (g < -0.05 * c.D) h.Cover++;
            }
            foreach (var poly in c.KeepOff)
                if (G.PointInPoly(fp.X, fp.Y, poly) || G.GapPoly(fp, poly) < c.Gap) h.Hard++;
            if (c.NoBubble != null)
                foreach (var poly in c.NoBubble)
                    if (G.PointInPoly(fp.X, fp.Y, poly)) h.Hard++;
            foreach (var o in NearB(c, x0 - c.BGap, y0 - c.BGap, x1 + c.BGap, y1 + c.BGap))
            {
                // Bubbles of the same target never clash with this footprint.
                if (o.Owner == t.Id) continue;
                var g = G.GapBub(fp, o);
                if (g < c.BGap) h.Hard++;
                if (g < 0) h.Bub++;
            }
            // drawn leaders at the gap; the tag's own segments count only when they are wire
            double sg = c.SGap + c.Ch;
            foreach (var s in NearS(c, x0 - sg, y0 - sg, x1 + sg, y1 + sg))
                if (s.Owner != t.Id || s.Wire)
                    if (G.GapSeg(fp, s.A, s.B) < sg) h.Hard++;
            // v3.9.4: a footprint mostly covering an area is hard; v3.9.11: a slight overlap is
            // a MEASURED coverage
            double bc = MostCovered(c, fp, t.Id);
            // An area covered above about 15% is a hard hit. Below that, the fraction is kept for
            // weighted scoring, and exactly 0.15 still counts as soft.
            if (bc > 0.150000001) h.Hard++; else h.AreaCov = bc;
            return h;
        }
        internal static Hits LeaderHits(Ctx c, List<Pt> pts, Tgt t) { return LeaderHits(c, pts, t, false); }
        internal static Hits LeaderHits(Ctx c, List<Pt> pts, Tgt t, bool stacked)
        {
            var h = new Hits();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var P = pts[i]; var Qq = pts[i + 1];
                double x0, y0, x1, y1;
                SegBox(P, Qq, 0, out x0, out y0, out x1, out y1);
                double pad = 2 * c.Ch + LineEps(c);
                foreach (var o in NearS(c, x0 - pad, y0 - pad, x1 + pad, y1 + pad))
                    if (o.Owner != t.Id && SegMeets(c, P, Qq, i + 2 == pts.Count, o, stacked)) h.Hard++;
                foreach (var o in NearB(c, x0 - c.Ch, y0 - c.Ch, x1 + c.Ch, y1 + c.Ch))
                    if (o.Owner != t.Id && G.GapSeg(o, P, Qq) < c.Ch) { h.Hard++; h.Bub++; }
                foreach (var poly in c.KeepOff)
                    if (G.SegHitsPoly(P, Qq, poly)) h.Hard++;
                // v4.0.6a: an unrelated plant we CROSS: d<r*0.8 IS the crossing test.
                foreach (var cw in NearC(c, x0, y0, x1, y1))
                    if (!t.Own.Contains(cw.Id) && G.SegDist(cw.X, cw.Y, P, Qq) < cw.R * 0.8) h.Crowns++;
                // v4.0.6: an area's own leader also must not CROSS the OTHER areas.
                if (t.Kind == "area" && c.O != null && c.O.OffPlants) h.Crowns += AreasCrossed(c, P, Qq, t.Id);
            }
            return h;
        }

        // assemble one candidate: the head at (bx, by) and the anchor `an`.  S (+-1) is the
        // side the bubble sits on beyond the bend K; head.Side, else the mode's default, decides
        // when the head does not.
        internal static Asm Assemble(Ctx c, double bx, double by, Anc an, Head head)
        {
            if (head == null) head = new Head();
            double halfw = c.HW;
            int pref = head.Side != 0 ? head.Side : c.Pref;
            double L = head.Land > 0 ? head.Land : c.Landing;
            Pt K, A; int S;
            if (head.Mode == "bend")
            {
                // v3.9.27: a bend assembles from the HEAD out, with K at the head point
                K = new Pt(bx, by);
                double horiz = K.X - an.X;
                // 0.08748866352592401 is the tangent of 5 degrees, so the head counts as straight
                // above or below the anchor when it lies within 5 degrees of the vertical; then
                // the preferred side decides instead of the sign of horiz.
                bool straight = Math.Abs(horiz) <= 0.08748866352592401 * Math.Abs(K.Y - an.Y) + 1e-9;
                S = head.Fixed || straight ? pref : (horiz > 0 ? 1 : -1);
                A = new Pt(K.X + S * (L + halfw), K.Y);
            }
            else
            {
                double span = bx - an.X;
                S = Math.Abs(span) < 1e-9 ? pref : (span > 0 ? 1 : -1);
                // v3.9.26: keep the head's Y and give the landing the remaining distance
                if (head.Stretch) { L = S * span - halfw; K = new Pt(an.X, by); A = new Pt(bx, by); }
                // one fixed landing, never clearance-driven
                else if (S * span >= L + halfw - 1e-9) { A = new Pt(bx, by); K = new Pt(bx - S * (L + halfw), by); }
                else { K = new Pt(an.X, by); A = new Pt(an.X + S * (L + halfw), by); }
            }
            var anc = new Pt(an.X, an.Y);
            var target = new Pt(A.X - S * halfw, A.Y);
            double cross = K.X - anc.X;
            // v4.0.3: a fold - K lies behind the anchor against the side S, more than
            // 5 degrees off the vertical through the anchor.
            bool fold = cross * S < 0
                        && Math.Abs(cross) > 0.08748866352592401 * Math.Abs(K.Y - anc.Y) + 1e-9;
            // v3.9.23: the bubble itself covers the leader from the anchor to K
            bool self = G.Dist(K, anc) > 1e-9 && G.GapSeg(BubAt(c, A.X, A.Y, null), anc, K) < -1e-9;
            return new Asm { K = K, S = S, B = A, E = target, A = anc, Land = L, Fold = fold, Self = self,
                             Leader = new List<Pt> { target, K, anc } };
        }

        // One scored candidate: footprint and leader hits, range breaches and, under Never,
        // a bent final approach.  TTag.Leader = [E,K,A].
        private static Ev One(Ctx c, Tgt t, double bx, double by, Anc an, Head head, double slack)
        {
            Asm a = Assemble(c, bx, by, an, head);
            Bub fp = BubAt(c, a.B.X, a.B.Y, t.Id);
            Hits F = FpHits(c, fp, t, slack);
            Hits L = LeaderHits(c, a.Leader, t, head.Stacked);
            // a folded or self-covering leader is a hard hit of its own
            int self = (a.Fold ? 1 : 0) + (a.Self ? 1 : 0);
            L.Hard += self;
            // the visible stub: anchor to K, less the anchor radius
            double vis = Math.Max(0, G.Dist(a.K.X, a.K.Y, an.X, an.Y) - an.R);
            int rng = RangeBreaks(c, vis, a.Land, head.Stacked);
            // v4.0.3: under Never a bent leader is the worst fault
            bool bent = Bent(c, a.A, a.K, a.S);
            bool clear = F.Hard == 0 && F.Crowns == 0 && L.Hard == 0 && rng == 0 && !bent;
            return new Ev { T = t, X = a.B.X, Y = a.B.Y, K = a.K, S = a.S, Land = a.Land, SelfBad = self,
                            An = an, Leader = a.Leader,
                            Fp = fp, F = F, L = L, Vis = vis, Rng = rng, Clear = clear, Bent = bent,
                            Bad = (F.Hard + L.Hard) * 100 + F.Cover * 50 + F.AreaCov * 40
                                + (PlantsWin(c)
                                    ? F.Crowns * 45 + L.Crowns * 35 + rng * StackMin
                                    : rng * StackMin + F.Crowns * 10 + L.Crowns)
                                + vis / c.D * 0.01 + (bent ? TE.BentFloor : 0) };
        }

        internal static Ev EvalTag(Ctx c, Tgt t, double bx, double by, Anc an, string axis, Head head, double slack)
        {
            long t0 = Stopwatch.GetTimestamp();
            try { return EvalTag0(c, t, bx, by, an, axis, head, slack); }
            finally { PfEval += Stopwatch.GetTimestamp() - t0; PfEvalN++; }
        }

        // v4.0.6a: a keep head whose landing could stretch to the head within the landing range
        // is also scored stretched; an unbent candidate wins, else the lower score (ties to the
        // stretched one).
        private static Ev EvalTag0(Ctx c, Tgt t, double bx, double by, Anc an, string axis, Head head, double slack)
        {
            if (head == null) head = new Head();
            Ev ev = One(c, t, bx, by, an, head, slack);
            if (head.Mode == "keep" && !head.NoStretch && c.LandMax > 0)
            {
                double span = bx - an.X;
                int side = Math.Abs(span) < 1e-9 ? (head.Side != 0 ? head.Side : c.Pref) : (span > 0 ? 1 : -1);
                double land = side * span - c.HW;
                // A stretch is only tried when its landing is in range, differs from the candidate
                // already scored, and the head sits off the anchor's vertical by more than its
                // radius.
                if (land >= c.LandMin - 1e-9 && land <= c.LandMax + 1e-9 && Math.Abs(land - ev.Land) > 1e-6 && Math.Abs(by - an.Y) > an.R)
                {
                    Head sh = head.Copy();
                    sh.Stretch = true;
                    Ev st = One(c, t, bx, by, an, sh, slack);
                    // This score leaves out area coverage, the plants-win weighting and the vis
                    // tie-break used in One, so it may rank differently from Bad.
                    Func<Ev, int> score = e => (e.F.Hard + e.L.Hard) * 100 + e.F.Cover * 50 + e.Rng * StackMin + e.F.Crowns * 10 + e.L.Crowns;
                    // Being unbent takes priority over the score. On an equal score the stretched
                    // candidate is kept.
                    if (st.Bent != ev.Bent) return st.Bent ? ev : st;
                    if (score(st) <= score(ev)) return st;
                }
            }
            return ev;
        }

        internal static Chk Recheck(Ctx c, Ev ev, double slack = 0)
        {
            Hits F = FpHits(c, ev.Fp, ev.T, slack);
            Hits L = LeaderHits(c, ev.Leader, ev.T);
            // Fold and self-cover are not recomputed here; the counts stored at evaluation are
            // added back. Range and bend are also taken as stored.
            L.Hard += ev.SelfBad;
            return new Chk { F = F, L = L, Rng = ev.Rng,
                             Clear = F.Hard == 0 && F.Crowns == 0 && L.Hard == 0 && ev.Rng == 0 && !ev.Bent };
        }

        internal static TTag Commit(Ctx c, Ev ev, string how)
        {
            Tgt t = ev.T;
            Bub fp = BubAt(c, ev.X, ev.Y, t.Id);
            // The footprint and leader are registered before the tag is recorded, so later
            // candidates in this pass see them as obstacles.
            c.Bubbles.Add(fp);
            AddLine(c, ev.Leader, t.Id, false, true);
            var tag = new TTag { Id = t.Id, Code = t.Code, Qty = t.Qty, X = ev.X, Y = ev.Y, Leader = ev.Leader,
                                 Bend = ev.K, Side = ev.S, Land = ev.Land, Anchor = ev.An, Target = t,
                                 How = how ?? "", Ev = ev };
            c.Tags.Add(tag);
            return tag;
        }

        private static List<double[]> WideLadder(Ctx c)
        {
            // The ladder is built once per context and cached, so changes to the options after the
            // first call are not seen.
            if (c.Wide != null) return c.Wide;
            var lad = c.O.Ladder;
            double L0 = c.Stub;
            double hi = Math.Max(c.Cap, L0);
            // v3.9.5: the lowest reach never lies above the configured stub.
            double lo = Math.Min((lad != null && lad.From > 0) ? lad.From : L0 * 0.5, L0);
            int tries = Math.Max(1, (lad != null && lad.Tries > 0) ? lad.Tries : 4);
            var reaches = new List<double>();
            for (int k = 0; k <= tries; k++)
            {
                double l = lo + (hi - lo) * k / tries;
                // The configured stub is left out here because it is prepended separately as the
                // first reach.
                if (Math.Abs(l - L0) > 1e-6 && !reaches.Exists(r => Math.Abs(r - l) < 1e-6)) reaches.Add(l);
            }
            // nearest the configured stub first
            G.StableSort(reaches, (a, b) => Math.Abs(a - L0).CompareTo(Math.Abs(b - L0)));
            var lands = new List<double>();
            // The far landings are multiples of the highest reach: 1.25, 1.5 and 2 times the cap.
            // For example, a cap of 8 gives 10, 12 and 16.
            foreach (double f in new[] { 1.25, 1.5, 2.0 }) lands.Add(hi * f);
            double a0 = lad != null && lad.Angle.HasValue ? lad.Angle.Value : 45.0;
            var axes = new List<double[]> { new[] { a0, 1.0 }, new[] { 180 - a0, -1.0 }, new[] { 180 + a0, -1.0 }, new[] { 360 - a0, 1.0 } };
            var seen = new HashSet<string>();
            Func<double[], string> key = q => Math.Round(((q[0] % 360) + 360) % 360) + ":" + q[1];
            // The axes are marked as seen first, so the bends and the sweep never repeat one of
            // them with the same side.
            foreach (var a in axes) seen.Add(key(a));
            Func<List<double[]>, List<double[]>> distinct = list =>
                list.FindAll(q =>
                {
                    var k = key(q);
                    if (seen.Contains(k)) return false;
                    seen.Add(k); return true;
                });
            var bends = distinct(new List<double[]> {
                new[] { 90.0, 1 }, new[] { 90.0, -1 }, new[] { 270.0, 1 }, new[] { 270.0, -1 }, new[] { 0.0, 1 }, new[] { 180.0, -1 } });
            var sweep = new List<double[]>();
            // Under Never the sweep stays empty, and only bends on an allowed angle survive.
            if (NeverBend(c)) bends = bends.FindAll(q => AngleOk(c, q[0]));
            else foreach (double step in new[] { (lad != null && lad.Coarse > 0) ? lad.Coarse : 30, (lad != null && lad.Fine > 0) ? lad.Fine : 15 })
                    for (double a = 0; a < 360 - 1e-9; a += step)
                    {
                        var both = new List<double[]>(); foreach (int s in SweepSides(a)) both.Add(new[] { a, (double)s });
                        sweep.AddRange(distinct(both));
                    }
            var outp = new List<double[]>();
            // the stub, then the other reaches, over the fixed axes, the angle's sides and the
            // other bends; the sweep at every reach; the far landings last.
            var stubs = new List<double> { L0 };
            stubs.AddRange(reaches);
            var fixAxes = bends.FindAll(q => q[0] == 90 || q[0] == 270);
            var dirs = bends.FindAll(q => q[0] != 90 && q[0] != 270);
            var all = new List<double[]>(fixAxes); all.AddRange(axes); all.AddRange(dirs);
            foreach (var q in all) outp.Add(new[] { q[0], L0, q[1] });
            foreach (double a in reaches)
                foreach (var q in all) outp.Add(new[] { q[0], (double)a, q[1] });
            foreach (var q in sweep)
                foreach (double a in stubs) outp.Add(new[] { q[0], (double)a, q[1] });
            // WideBeyond marks where the far-landing entries begin, so callers can stop before
            // them.
            c.WideBeyond = outp.Count;
            var rest = new List<double[]>(axes);
            rest.AddRange(bends);
            rest.AddRange(sweep);
            foreach (double l in lands)
                foreach (var q in rest) outp.Add(new[] { q[0], (double)l, q[1] });
            c.Wide = outp;
            return outp;
        }

        private static double[] ClashKey(Ctx c, Ev ev)
        {
            return KeyOf(PlantsWin(c), ev.F, ev.L, ev.Rng, ev.Vis);
        }
        private static bool PlantsWin(Ctx c) { return c != null && c.O != null && c.O.OffPlants; }
    }
}
