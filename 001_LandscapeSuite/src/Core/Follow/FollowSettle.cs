using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Clipper2Lib;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Follow
{
    /// <summary>
    /// Settles a followed course onto its area. Pieces are cut back to the area, pieces laid twice are
    /// trimmed to what no earlier piece covers, and what the courses leave bare is filled with whole and
    /// cut sticks.
    /// </summary>
    public static class FollowSettle
    {
        private const int Prec = 3;
        public const double Hair = 3d;
        /// <summary>A cut part whose area (mm²) is below this is dropped.</summary>
        public const double MinPiece = 500d;
        /// <summary>An overlap (mm²) at or below this is not counted as a piece laid twice.</summary>
        public const double TwiceHair = 100d;

        static PathD P(IList<LayPt> pts)
        {
            PathD p = new PathD(pts.Count);
            foreach (LayPt a in pts) p.Add(new PointD(a.X, a.Y));
            return p;
        }
        static List<LayPt> L(PathD p)
        {
            return p.Select(q => new LayPt(q.x, q.y)).ToList();
        }
        static IEnumerable<List<LayPt>> Faces(FollowPiece pc)
        {
            return new[] { pc.Poly }.Concat(pc.Extra ?? new List<List<LayPt>>())
                .Where(x => x != null && x.Count >= 3);
        }

        public static PathsD Region(IList<IList<LayPt>> loops)
        {
            List<IList<LayPt>> all = loops.Where(l => l != null && l.Count >= 3 && LoopClean.Finite(l)).ToList();
            if (all.Count == 0) return new PathsD();
            int oi = 0; double ba = -1.0;
            // The loop with the largest absolute area becomes the outer boundary. On equal areas,
            // the first one wins.
            for (int k = 0; k < all.Count; k++) { double a = Math.Abs(FollowGeom.Area(all[k])); if (a > ba) { ba = a; oi = k; } }
            PathsD or = new PathsD { P(all[oi]) };
            // The largest loop is the outer boundary; every other loop is cut out of it as a hole.
            PathsD uni = Clipper.Union(or, null, FillRule.NonZero, Prec);
            PathsD tr = new PathsD();
            for (int k = 0; k < all.Count; k++) if (k != oi) tr.Add(P(all[k]));
            if (tr.Count == 0) return uni;
            return Clipper.Difference(uni, Clipper.Union(tr, null, FillRule.NonZero, Prec), FillRule.NonZero, Prec);
        }
        static double Area(PathsD ps)
        {
            return Math.Abs(ps.Sum(p => Clipper.Area(p)));
        }
        public static bool Apply(FollowInput inp, FollowLay res)
        {
            // Invalid input, graph mode, or a lay with edges of which none are followed (unless
            // all edges are allowed) leaves the result untouched and returns false.
            if (inp == null || res == null || inp.Unit == null || inp.Loops == null || inp.Loops.Count == 0) return false;
            if (res.Mode == FollowMode.Graph) return false;
            if (res.Edges.Count > 0 && !res.Edges.Any(e => e.Followed) && !inp.AllEdges) return false;
            PathsD region; try { region = Region(inp.Loops); } catch (Exception) { return false; }
            if (region.Count == 0) return false;
            bool done = false;
            // Overlap is measured once after the boundary cut; only when it exceeds 10000 are
            // doubled pieces trimmed. The result stays true if filling bare patches fails
            // afterwards, since done is set before Bare runs. Cancellation is rethrown, while any
            // other failure leaves the pieces as they stood at that point.
            try { Outside(region, res); FollowEngine.CheckOverlap(res); done = true; if (res.Overlap > 10000d) { done = false; Twice(res); done = true; } Bare(inp, region, res); }
            catch (OperationCanceledException) { throw; } catch (Exception) { }
            return done;
        }

        /// <summary>
        /// Keep every piece inside the area. A single-face piece whose box meets no boundary edge and
        /// whose first corner lies inside is left alone. Any other piece with a corner outside, in a hole,
        /// or whose box meets a hole is cut back to the part inside the area; parts below MinPiece are
        /// dropped, and a piece with nothing left is removed.
        /// </summary>
        static void Outside(PathsD region, FollowLay res)
        {
            // The area is grown by half a millimetre for the point tests, so corners lying on or
            // just across the boundary still count as inside.
            PathsD grown = Clipper.InflatePaths(region, 0.5, JoinType.Miter, EndType.Polygon, 4.0, Prec);
            PathD outr = Outer(grown);
            List<RectD> holes = HoleBoxes(region).ToList();
            // The boundary segments (raw and grown half a millimetre) are binned by their boxes, so a piece is
            // tested in depth only where its box actually meets one of them.
            var segBins = new Dictionary<long, List<RectD>>();
            // The two bin indices are packed into one key, x in the high 32 bits and y in the low
            // 32, with y masked so a negative y does not spill into the x half.
            Func<long, long, long> key = (x, y) => (x << 32) ^ (y & 0xFFFFFFFFL);
            foreach (PathD ring in region.Concat(grown))
            {
                for (int j = 0; j < ring.Count; j++)
                {
                    PointD a = ring[j], b = ring[(j + 1) % ring.Count];
                    RectD sb = new RectD(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
                    // Bins are 2000 mm squares. For example, a segment from x=1500 to x=4100 spans
                    // bins 0, 1 and 2.
                    for (long bx = (long)Math.Floor(sb.left / 2000.0); bx <= (long)Math.Floor(sb.right / 2000.0); bx++)
                        for (long by = (long)Math.Floor(sb.top / 2000.0); by <= (long)Math.Floor(sb.bottom / 2000.0); by++)
                        { List<RectD> l; if (!segBins.TryGetValue(key(bx, by), out l)) segBins[key(bx, by)] = l = new List<RectD>(); l.Add(sb); }
                }
            }
            Func<RectD, bool> nearEdge = bb =>
            {
                for (long bx = (long)Math.Floor(bb.left / 2000.0); bx <= (long)Math.Floor(bb.right / 2000.0); bx++)
                    for (long by = (long)Math.Floor(bb.top / 2000.0); by <= (long)Math.Floor(bb.bottom / 2000.0); by++)
                    {
                        List<RectD> l;
                        if (segBins.TryGetValue(key(bx, by), out l)) foreach (RectD sb in l) if (Meets(sb, bb)) return true;
                    }
                return false;
            };
            // The loop runs backwards so that RemoveAt does not shift pieces still to be visited.
            for (int i = res.Pieces.Count - 1; i >= 0; i--)
            {
                // Cancellation is checked once every 64 pieces.
                if ((i & 63) == 0) FollowStop.Check();
                FollowPiece pc = res.Pieces[i];
                // This is the fast path: a single-face piece clear of every boundary bin can only
                // be wholly inside or wholly outside, so testing its first corner is enough.
                if (pc.Extra == null && pc.Poly != null && pc.Poly.Count >= 3 && !nearEdge(Box(pc.Poly)))
                {
                    LayPt p0 = pc.Poly[0];
                    if (Clipper.PointInPolygon(new PointD(p0.X, p0.Y), outr, 2) != PointInPolygonResult.IsOutside && !InAnyHole(grown, outr, p0)) continue;
                }
                bool any = false;
                foreach (List<LayPt> f in Faces(pc))
                {
                    foreach (LayPt q in f)
                    {
                        if (Clipper.PointInPolygon(new PointD(q.X, q.Y), outr, 2) == PointInPolygonResult.IsOutside || InAnyHole(grown, outr, q)) { any = true; break; }
                    }
                    if (any) break;
                }
                // Even when every corner is inside, a hole can still sit within the piece, so a
                // piece whose face box meets a hole box is clipped anyway.
                if (!any && !holes.Any(h => Faces(pc).Any(f => Meets(h, Box(f))))) continue;
                var kept = new List<List<LayPt>>();
                foreach (List<LayPt> f in Faces(pc))
                {
                    PathsD fp = new PathsD { P(f) }, inF = Clipper.Intersect(fp, region, FillRule.NonZero, Prec);
                    double fa = Math.Abs(Clipper.Area(P(f))), inA = Area(inF);
                    // If less than MinPiece of the face lies outside the area, the original face
                    // is kept unchanged rather than replaced by its clipped copy.
                    if (fa - inA < MinPiece) kept.Add(f);
                    else foreach (PathD p in inF) { if (Math.Abs(Clipper.Area(p)) > MinPiece) kept.Add(L(p)); }
                }
                if (kept.Count == 0) { res.Pieces.RemoveAt(i); continue; }
                // same holds only when the original single face survived untouched. Only a piece
                // that was actually cut loses its Rebate kind.
                bool same = kept.Count == 1 && ReferenceEquals(kept[0], pc.Poly) && pc.Extra == null;
                pc.Poly = kept[0]; pc.Extra = kept.Count > 1 ? kept.Skip(1).ToList() : null;
                if (pc.Kind == FollowKind.Rebate && !same) pc.Kind = FollowKind.Cut;
            }
        }

        // The outer ring is the one largest in area, so there is no clockwise-or-not assumption to get wrong.
        static PathD Outer(PathsD region)
        {
            PathD o = null; double ba = -1;
            foreach (PathD p in region) { double a = Math.Abs(Clipper.Area(p)); if (a > ba) { ba = a; o = p; } }
            return o ?? new PathD();
        }
        static bool InAnyHole(PathsD region, PathD o, LayPt q)
        {
            // A hole is a ring wound against the outer ring, and it must contain the point strictly.
            foreach (PathD h in region) if (!ReferenceEquals(h, o) && Clipper.Area(h) * Clipper.Area(o) < 0
                && Clipper.PointInPolygon(new PointD(q.X, q.Y), h) == PointInPolygonResult.IsInside) return true;
            return false;
        }
        // The bounds of every hole ring.
        static IEnumerable<RectD> HoleBoxes(PathsD region)
        {
            PathD o = Outer(region);
            foreach (PathD h in region) if (!ReferenceEquals(h, o) && Clipper.Area(h) * Clipper.Area(o) < 0) yield return Clipper.GetBounds(h);
        }
        static RectD Box(IList<LayPt> f)
        {
            return Clipper.GetBounds(P(f));
        }
        // Closed-interval rectangle meet, so a box that merely touches another counts.
        static bool Meets(RectD a, RectD b)
        {
            return a.left <= b.right && b.left <= a.right && a.top <= b.bottom && b.top <= a.bottom;
        }

        static PathD Ccw(PathD p)
        {
            // Clipper treats a signed area of zero or more as counter-clockwise, which means the
            // interior is on the left.
            if (Clipper.Area(p) >= 0) return p; // signed area >= 0 is Clipper's counter-clockwise (interior on the LEFT)
            PathD r = new PathD(p); r.Reverse(); return r;
        }
        static bool Convex(PathD p)
        {
            int n = p.Count; if (n < 3) return false;
            int pos = 0;
            for (int i = 0; i < n; i++)
            {
                PointD a = p[i], b = p[(i + 1) % n], c = p[(i + 2) % n];
                double cr = (b.x - a.x) * (c.y - b.y) - (b.y - a.y) * (c.x - b.x);
                // Nearly collinear corners are skipped, so repeated or straight-run points do not
                // break the convexity test.
                if (Math.Abs(cr) < 1e-6) continue;
                int s = cr > 0 ? 1 : -1;
                if (pos == 0) pos = s; else if (s != pos) return false;
            }
            // A path made only of collinear points gives pos 0, so it is reported as not convex.
            return pos != 0;
        }
        static PathD HalfPlane(PathD poly, PointD a, PointD b, double d) // keep the left of a->b, inset by d
        {
            double dx = b.x - a.x, dy = b.y - a.y, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-12) return poly;
            // (nx, ny) is the unit left normal of a->b. dist is positive on the kept side once it
            // lies more than d inside.
            double nx = -dy / len, ny = dx / len;
            Func<PointD, double> dist = q => (q.x - a.x) * nx + (q.y - a.y) * ny - d;
            PathD o = new PathD(poly.Count + 2);
            for (int i = 0; i < poly.Count; i++)
            {
                PointD p = poly[i], q = poly[(i + 1) % poly.Count];
                double dp = dist(p), dq = dist(q);
                if (dp >= 0) o.Add(p);
                // Where an edge crosses the line, the crossing point is inserted by linear
                // interpolation of the signed distances.
                if ((dp >= 0) != (dq >= 0)) { double t = dp / (dp - dq); o.Add(new PointD(p.x + (q.x - p.x) * t, p.y + (q.y - p.y) * t)); }
            }
            return o;
        }
        static PathD ClipConvex(PathD subj, PathD clipCcw, double inset)
        {
            PathD o = subj;
            // The loop stops early once the result falls below three points, which means the
            // overlap is empty.
            for (int i = 0; i < clipCcw.Count && o.Count >= 3; i++)
                o = HalfPlane(o, clipCcw[i], clipCcw[(i + 1) % clipCcw.Count], inset);
            return o;
        }
        static void Twice(FollowLay res)
        {
            Dictionary<long, List<int>> bn = new Dictionary<long, List<int>>();
            List<PathsD> F = new List<PathsD>(); List<RectD> bx = new List<RectD>();
            List<FollowPiece> pcs = new List<FollowPiece>(); List<PathD> cvx = new List<PathD>();
            Func<long, long, long> ky = (x, y) => (x << 32) ^ (y & 0xFFFFFFFFL);
            int wk = 0;
            foreach (var pc in res.Pieces)
            {
                if ((++wk & 63) == 0) FollowStop.Check();
                PathD cv = null; if (pc.Extra == null && pc.Poly != null && pc.Poly.Count >= 3) { PathD sp = P(pc.Poly); if (Convex(sp) && Math.Abs(Clipper.Area(sp)) > 1.0) cv = Ccw(sp); }
                PathsD u = cv != null ? new PathsD { cv } : Clipper.Union(new PathsD(Faces(pc).Select(P)), null, FillRule.NonZero, Prec);
                if (u.Count == 0) continue;
                RectD bb = Clipper.GetBounds(u);
                long x0 = (long)Math.Floor(bb.left / 2000.0), x1 = (long)Math.Floor(bb.right / 2000.0), y0 = (long)Math.Floor(bb.top / 2000.0), y1 = (long)Math.Floor(bb.bottom / 2000.0);
                var ci = new HashSet<int>();
                for (long a = x0; a <= x1; a++) for (long b = y0; b <= y1; b++)
                    { List<int> l; if (bn.TryGetValue(ky(a, b), out l)) foreach (int k in l) if (Meets(bx[k], bb)) ci.Add(k); }
                bool twoAlong = false;
                if (ci.Count > 0 && cv != null && ci.All(k => cvx[k] != null))
                {
                    // area of the new piece inside earlier convex pieces, measured with a 1 mm inset
                    double stick = 0;
                    // Each earlier convex piece clips the new one exactly, and the result is then
                    // shrunk 1 mm inside the new piece, so pieces that only share an edge add
                    // nothing. The loop stops as soon as the sum passes 100 mm², because one more
                    // piece cannot bring it back under.
                    foreach (int k in ci) { PathD r = ClipConvex(cv, cvx[k], 0.0); if (r.Count < 3) continue; r = ClipConvex(r, cv, 1.0); if (r.Count >= 3) stick += Math.Abs(Clipper.Area(r)); if (stick > 100.0) break; }
                    // When every candidate is convex and the inset overlap is at most 100 mm², the
                    // pieces only lie side by side, and the costlier union-based test below is
                    // skipped.
                    twoAlong = stick <= 100.0;
                }
                if (ci.Count > 0 && !twoAlong)
                {
                    PathsD so = Clipper.Union(new PathsD(ci.SelectMany(k => F[k])), null, FillRule.NonZero, Prec);
                    // The new piece is shrunk by 1 mm before the test, so a shared edge or
                    // rounding seam never counts as a doubled lay.
                    if (Area(Clipper.Intersect(Clipper.InflatePaths(u, -1, JoinType.Miter, EndType.Polygon, 4, Prec), so, FillRule.NonZero, Prec)) > 100.0)
                    {
                        // keep the part of this piece outside every earlier one
                        var r2 = Clipper.Difference(u, so, FillRule.NonZero, Prec).Where(p => Math.Abs(Clipper.Area(p)) > 500.0).ToList();
                        // Nothing over 500 mm² is left outside the earlier pieces, so the piece is
                        // left out of pcs, which means it is dropped.
                        if (r2.Count == 0) continue;
                        pc.Poly = L(r2[0]); pc.Extra = r2.Count > 1 ? r2.Skip(1).Select(L).ToList() : null;
                        if (pc.Kind == FollowKind.Rebate) pc.Kind = FollowKind.Cut;
                        // The trimmed shape replaces u for later comparisons and is never again
                        // treated as convex. The bins still use the old box bounds, which are at
                        // least as large.
                        u = new PathsD(r2); bb = Clipper.GetBounds(u); cv = null;
                    }
                }
                int id = F.Count;
                F.Add(u); bx.Add(bb); pcs.Add(pc); cvx.Add(cv);
                for (long a = x0; a <= x1; a++) for (long b = y0; b <= y1; b++)
                { List<int> l; if (!bn.TryGetValue(ky(a, b), out l)) bn[ky(a, b)] = l = new List<int>(); l.Add(id); }
            }
            // Pieces are kept in their original order, so an earlier piece always wins over a
            // later one that doubles it.
            res.Pieces = pcs;
            FollowEngine.CheckOverlap(res);
        }

        // Fills what the placed pieces and parts leave bare: each bare patch is laid with sticks running along
        // its longest outer edge, clipped to the patch, and reported in a note.
        static void Bare(FollowInput inp, PathsD region, FollowLay res)
        {
            FollowUnit u = inp.Unit;
            double gap = Math.Max(0.0, u.Gap);
            PathsD F = new PathsD();
            foreach (var pc in res.Pieces) foreach (List<LayPt> f in Faces(pc)) F.Add(P(f));
            if (res.Parts != null) foreach (List<LayPt> f in res.Parts) if (f != null && f.Count >= 3) F.Add(P(f));
            FollowStop.Check();
            PathsD placed = F.Count == 0 ? new PathsD() : Clipper.Union(F, null, FillRule.NonZero, Prec);
            // Placed pieces are grown by the joint gap, so the bare area excludes the joints
            // around them.
            PathsD infP = placed.Count == 0 ? placed : Clipper.InflatePaths(placed, gap, JoinType.Miter, EndType.Polygon, 4, Prec);
            PathsD bare = infP.Count == 0 ? region : Clipper.Difference(region, infP, FillRule.NonZero, Prec);
            // An opening shrink-and-grow drops bare slivers narrower than the joints the lay leaves anyway.
            double rm = Math.Max(res.Open, res.PatternOpen);
            // The opening radius is at least 3 mm and at least W/6 − 1. It is also at least half
            // the larger of the pattern opening and the maximum joint, plus 1. For example, W=100,
            // Open=4, JointMax=10 gives s=15.67, gp=max(15.67, 6)=15.67.
            double s = Math.Max(3.0, u.W / 6.0 - 1.0), gp = Math.Max(s, Math.Max(rm, u.JointMax) / 2.0 + 1.0);
            // After opening, the result is clipped back to the area, because growing back can
            // reach past it. Patches of 500 mm² or less are ignored.
            List<PathsD> zones = SplitPatches(Clipper.Intersect(Clipper.InflatePaths(Clipper.InflatePaths(bare, -gp, JoinType.Miter, EndType.Polygon, 4, Prec), gp, JoinType.Miter, EndType.Polygon, 4, Prec), region, FillRule.NonZero, Prec)).Where(z => Area(z) > 500.0).ToList();
            if (zones.Count == 0) return;
            int gn = 0; double ga = 0;
            foreach (PathsD zone in zones)
            {
                PathD o = Outer(zone);
                // a stick runs ALONG the patch, so its long side follows the longest edge of the outer ring
                double u0 = -1, ang = 0;
                for (int i = 0; i < o.Count; i++) { PointD a = o[i], b = o[(i + 1) % o.Count]; double ex = b.x - a.x, ey = b.y - a.y, el = Math.Sqrt(ex * ex + ey * ey); if (el > u0) { u0 = el; ang = Math.Atan2(ey, ex); } }
                double ca = Math.Cos(ang), sa = Math.Sin(ang); PointD aO = o[0];
                // an axis-aligned edge gets an exactly axis-aligned frame
                if (Math.Abs(ca) < 1e-12) { ca = 0; sa = Math.Sign(sa); }
                else if (Math.Abs(sa) < 1e-12) { sa = 0; ca = Math.Sign(ca); }
                Func<PathD, List<LayPt>> BK = lp => lp.Select(q => new LayPt(aO.x + q.x * ca - q.y * sa, aO.y + q.x * sa + q.y * ca)).ToList();
                PathsD LZ = new PathsD(zone.Count);
                // Each ring is rotated into the local frame by −ang about the first outer point.
                // BK applies the reverse rotation.
                foreach (PathD h in zone) { var rh = (List<PointD>)h; var r = new PathD(rh.Count); foreach (PointD q in rh) r.Add(new PointD((q.x - aO.x) * ca + (q.y - aO.y) * sa, -(q.x - aO.x) * sa + (q.y - aO.y) * ca)); LZ.Add(r); }
                RectD lB = Clipper.GetBounds(LZ); double l0 = lB.left, t0 = lB.top, R1 = lB.right, b1 = lB.bottom;
                double pl = u.L + gap, Q = u.W + gap;
                // Rows step by width plus gap, starting at the top of the rotated patch.
                for (double L = t0; L < b1; L += Q)
                {
                    FollowStop.Check();
                    // the clip band is exactly one stick row
                    PathsD clip = new PathsD();
                    PathD clp = new PathD();
                    clp.Add(new PointD(l0 - 1, L)); clp.Add(new PointD(R1 + 1, L)); clp.Add(new PointD(R1 + 1, L + u.W)); clp.Add(new PointD(l0 - 1, L + u.W));
                    clip.Add(clp);
                    PathsD br = Clipper.Intersect(clip, LZ, FillRule.NonZero, Prec);
                    if (br.Count == 0) continue;
                    RectD bd = Clipper.GetBounds(br);
                    for (double x = l0; x < R1; x += pl)
                    {
                        // Columns outside the part of the row that holds material are skipped
                        // before any clipping.
                        if (x + u.L < bd.left || x > bd.right) continue;
                        PathD pr = new PathD();
                        pr.Add(new PointD(x, L)); pr.Add(new PointD(x + u.L, L)); pr.Add(new PointD(x + u.L, L + u.W)); pr.Add(new PointD(x, L + u.W));
                        PathsD pcl = new PathsD(); pcl.Add(pr);
                        List<PathD> pieces = Clipper.Intersect(pcl, br, FillRule.NonZero, Prec).Where(q => Math.Abs(Clipper.Area(q)) > 1).ToList();
                        double area = Math.Abs(pieces.Sum(q => Clipper.Area(q)));
                        if (area < 1) continue;
                        // A stick within 1 mm² of full L×W area is whole and marked Rebate. Any
                        // other piece is Parted.
                        bool two = Math.Abs(area - u.L * u.W) < 1;
                        res.Pieces.Add(new FollowPiece { Poly = BK(pieces[0]), Extra = pieces.Count > 1 ? pieces.Skip(1).Select(BK).ToList() : null, Kind = two ? FollowKind.Rebate : FollowKind.Cut, Course = -1, Run = -1 });
                        gn++; ga += area;
                    }
                }
            }
            if (gn > 0) res.Notes.Add(gn + " pieces fill what the followed courses leave (" + (ga / 1e6).ToString("0.00", CultureInfo.InvariantCulture) + " m²), cut to fit: no part of the area left bare");
        }

        // Splits a zone into one patch per outer ring, each claiming the holes whose first point is not
        // outside it, so every patch is filled on its own. A fully simple zone is one patch.
        static List<PathsD> SplitPatches(PathsD zone)
        {
            var outers = zone.Where(p => Clipper.Area(p) > 0).ToList();
            var holes = zone.Where(p => Clipper.Area(p) < 0).ToList();
            // Rings are wound one way, so if no ring has positive area the orientation is taken as
            // flipped and the roles are swapped.
            if (outers.Count == 0) { outers = zone.Where(p => Clipper.Area(p) < 0).ToList(); holes = zone.Where(p => Clipper.Area(p) > 0).ToList(); }
            var pieces = outers.Select(o => new PathsD { o }).ToList();
            foreach (PathD h in holes)
            {
                PointD p0 = h[0];
                for (int i = 0; i < outers.Count; i++)
                    if (Clipper.PointInPolygon(p0, outers[i]) != PointInPolygonResult.IsOutside) { pieces[i].Add(h); break; }
            }
            return pieces;
        }
    }
}
