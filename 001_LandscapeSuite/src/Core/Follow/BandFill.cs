namespace LandscapeSuite.Core.Follow;

using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Lay;

/// <summary>Fills what the laid pieces leave bare. Small zones are absorbed into the pieces that
/// reach them, larger ones are laid as cut-to-fit tiles, pieces are trimmed to the field, and
/// small fitted pieces are merged into a neighbour or flagged.</summary>
public static class BandFill
{
    // Bare zones at least this big are laid as new pieces; smaller ones are absorbed.
    public const double MaxBare = 5000;
    /// <summary>
    /// Clipper rounds coordinates to 2 decimal places, which is 0.01 of a drawing unit.
    /// </summary>
    const int Prec = 2;               // decimal places Clipper keeps
    public const double SliverThrough = 2;
    internal static PathD Path(IList<LayPt> p)
    {
        var d = new PathD(p.Count); foreach (var q in p) d.Add(new PointD(q.X, q.Y)); return d;
    }

    internal static List<LayPt> Pts(PathD p) => p.Select(q => new LayPt(q.x, q.y)).ToList();
    // The field: the boundary loops unioned even-odd, so the inner loops come out as holes.
    internal static PathsD Band(IList<List<LayPt>> loops)
    {
        var s = new PathsD(); foreach (var l in loops) s.Add(Path(l));
        // With even-odd filling, a loop inside the outer loop becomes a hole. A loop inside that
        // hole would become solid again.
        return Clipper.Union(s, null, FillRule.EvenOdd, Prec);
    }

    public static double Area(IList<List<LayPt>> loops) => Band(loops).Sum(p => Clipper.Area(p));

    /// <summary>The bare regions — the field less the union of every piece's polygon. Each zone
    /// comes with its area net of the holes that lie inside it.</summary>
    public static List<KeyValuePair<List<LayPt>, double>> Bare(IList<List<LayPt>> loops, IEnumerable<BandPiece> pieces)
    {
        var band = Band(loops);
        var cov = new PathsD();
        foreach (var p in pieces)
            if (p.Poly != null && p.Poly.Count >= 3)
                cov.Add(Path(p.Poly));
        var h = Clipper.Union(cov, null, FillRule.NonZero, Prec);
        var bare = Clipper.Difference(band, h, FillRule.NonZero, Prec);
        // Outer paths have positive area, holes negative.
        var zones = bare.Where(p => Clipper.Area(p) > 0).ToList();
        var rings = bare.Where(p => Clipper.Area(p) < 0).ToList();
        var outBare = new List<KeyValuePair<List<LayPt>, double>>();
        foreach (var p in zones)
        {
            var a = Clipper.Area(p); 
            var @in = Pts(p);
            // Net only the holes that lie inside THIS zone; Clipper emits paths in no particular order.
            foreach (var r in rings) if (r.Count > 0 && FollowGeom.Inside(@in, new LayPt(r[0].x, r[0].y))) a += Clipper.Area(r);
            // Zones of 1mm² or less after netting are dropped here.
            if (a > 1) outBare.Add(new(@in, a)); // sub-mm² dust is nothing to mop up
        }
        return outBare;
    }

    /// <summary>How much of a piece lands outside the field — the placement score.</summary>
    public static double Outside(IList<List<LayPt>> loops, BandPiece pc)
    {
        var s = new PathsD(); s.Add(Path(pc.Poly));
        return Clipper.Difference(s, Band(loops), FillRule.NonZero, Prec).Sum(p => Clipper.Area(p));
    }

    /// <summary>Trim each piece to the field, in place, keeping the largest part inside it. A piece
    /// whose vertices all lie in or on the field is trimmed only when that costs at least 1mm² and
    /// at most 5% of its area. A piece that loses area is marked fitted, and an L becomes cut-to-fit.</summary>
    public static void ClipToArea(IList<List<LayPt>> loops, List<BandPiece> pieces)
    {
        var band = Band(loops);
        foreach (var pc in pieces)
        {
            if (pc.Poly == null || pc.Poly.Count < 3) continue;
            double a0 = Math.Abs(FollowGeom.Area(pc.Poly));
            // Points within 0.05 of a boundary loop count as inside, so vertices laid exactly on
            // the edge are not seen as overhanging.
            Func<LayPt, bool> InOrOn = q => InBand(loops, q) || DistToLoops(loops, q) < 0.05;
            bool all = pc.Poly.All(q => InOrOn(q));  // LINQ short-circuits on the first failure
            var s = new PathsD(); s.Add(Path(pc.Poly));
            var seg = Clipper.Intersect(s, band, FillRule.NonZero, Prec)
                .Where(p => Clipper.Area(p) > 0)
                .OrderByDescending(p => Clipper.Area(p)).FirstOrDefault();
            if (seg != null && seg.Count >= 3)
            {
                double sm = Math.Abs(Clipper.Area(seg));
                // A piece whose vertices are all in or on the field keeps its outline unless the
                // trim removes between 1mm² and 5% of its area. Smaller losses are rounding noise,
                // and larger ones come from cutting across a notch between vertices, not from a
                // real overhang. With a0 = 10000 it is trimmed only when it would lose between 1
                // and 500.
                if (all && (a0 - sm < 1 || a0 - sm > 0.05 * a0)) continue;
                pc.Poly = Pts(seg);
                // The 1% slack keeps Clipper rounding from marking an untouched piece as fitted. A
                // sliver keeps its kind.
                if (Math.Abs(Clipper.Area(seg)) < a0 * 0.99 && pc.Kind != BandPieceKind.Sliver)
                { if (pc.Kind == BandPieceKind.Whole) pc.Kind = BandPieceKind.CutToFit; pc.Fitted = true; }
            }
        }
    }

    /// <summary>Inside the outer loop and outside every inner one.</summary>
    static bool InBand(IList<List<LayPt>> loops, LayPt p)
    { if (!FollowGeom.Inside(loops[0], p)) return false; for (int k = 1; k < loops.Count; k++) if (FollowGeom.Inside(loops[k], p)) return false; return true; }
    static double DistToLoops(IList<List<LayPt>> loops, LayPt p)
    {
        double best = double.MaxValue;
        foreach (var lp in loops) for (int i = 0; i < lp.Count; i++)
        {
            var a = lp[i]; var e = lp[(i + 1) % lp.Count] - a; var l2 = e.Dot(e);
            var t = l2 < 1e-12 ? 0.0 : Math.Max(0, Math.Min(1, (p - a).Dot(e) / l2));
            best = Math.Min(best, (a + e * t - p).Length);
        }
        return best;
    }

    /// <summary>How far each free end of a straight leg has to run on to cover the large bare
    /// zones that start just past it, keyed by leg end.</summary>
    public static Dictionary<int, double> RunOn(BandGraph g, List<KeyValuePair<List<LayPt>, double>> bare)
    {
        var need = new Dictionary<int, double>();
        foreach (var n in g.Nodes)
        {
            if (n.Kind != BandNodeKind.End || n.Ends.Count != 1) continue;
            int te = n.Ends[0];
            // A leg end index holds the leg in its upper bits and the end (0 or 1) in its low bit.
            var leg = g.Legs[te >> 1];
            if (leg.Arc) continue;
            var dip = leg.EndPt(te & 1);
            var fwd = leg.Out(te & 1);                                  // along the run, outward
            var nn = BandGraph.Perp(fwd);                               // across it
            // w is half the leg's width.
            double w = g.WOf(te >> 1) / 2;
            double adj = g.Defaults[te].Adj;
            foreach (var kv in bare)
            {
                // Only zones of at least MaxBare that start just past this end, within the run's width.
                if (kv.Value < MaxBare) continue;
                double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
                foreach (var q in kv.Key) { var d = q - dip; double u = d.Dot(fwd), v = d.Dot(nn); u0 = Math.Min(u0, u); u1 = Math.Max(u1, u); v0 = Math.Min(v0, v); v1 = Math.Max(v1, v); }
                // A zone is taken only when its near edge starts between half a half-width before
                // the adjustment point and 10 past it. Across the run, it must lie within the
                // half-width plus 5 on either side.
                if (u0 < adj - w * 0.5 || u0 > adj + 10 || v0 < -w - 5 || v1 > w + 5) continue;
                double cover = BandNeedle.RunOnTo(kv.Key, dip, fwd, adj, u1, 2 * w) - adj;
                // Run-ons of 1 or less are ignored.
                if (cover <= 1) continue;
                // Where several zones lie past one end, the longest run-on wins.
                if (!need.TryGetValue(te, out var cur) || cover > cur) need[te] = cover;
            }
        }
        return need;
    }
    static PathD Rect(LayPt d, double u0, double u1, double v0, double v1)
    {
        var o = BandGraph.Perp(d);
        Func<double, double, PointD> P = (u, v) => { var q = d * u + o * v; return new PointD(q.X, q.Y); };
        var r = new PathD(); r.Add(P(u0, v0)); r.Add(P(u1, v0)); r.Add(P(u1, v1)); r.Add(P(u0, v1)); return r;
    }
    // A zone that vanishes when shrunk by 1mm.
    static bool Sliver(List<LayPt> p)
    {
        var s = new PathsD(); s.Add(Path(p));
        // Shrinking by 1mm removes anything narrower than 2mm. Leftover area under 0.01 counts as
        // nothing.
        return Clipper.InflatePaths(s, -1, JoinType.Miter, EndType.Polygon, 2, Prec).Sum(q => Math.Abs(Clipper.Area(q))) < 0.01;
    }
    /// <summary>Absorb the bare zones into the pieces that reach them. A small zone that is a
    /// sliver passes through untouched. A large zone keeps its bulk — what survives a 25mm shrink
    /// and regrow — for laying, and only its thin remainder is absorbed. Each piece takes in the part
    /// of the zone inside its own box, widened 60mm across (and along too on a small zone's second
    /// pass), where the result stays one ring no longer than a repeat and no wider than a unit.
    /// What no piece takes is returned.</summary>
    public static List<KeyValuePair<List<LayPt>, double>> Absorb(List<BandPiece> pieces,
        List<KeyValuePair<List<LayPt>, double>> bare, double P, double unitW, double hair = 1)
    {
        var outl = new List<KeyValuePair<List<LayPt>, double>>();
        foreach (var kv in bare)
        {
            // Small zones (togo) get two passes and no bulk split.
            bool togo = kv.Value < MaxBare;
            if (togo && Sliver(kv.Key)) { outl.Add(kv); continue; }
            double bx0 = kv.Key.Min(q => q.X) - 100, bx1 = kv.Key.Max(q => q.X) + 100;
            double by0 = kv.Key.Min(q => q.Y) - 100, by1 = kv.Key.Max(q => q.Y) + 100;  // 100mm margin around the zone
            var zg = new PathsD(); zg.Add(Path(kv.Key));

            var gapp = zg;
            if (!togo)
            {
                // Shrinking by 25mm and regrowing keeps only parts at least 50mm wide. That bulk
                // goes back out for laying, and what is left is the thin remainder for pieces to
                // absorb.
                var dow = Clipper.InflatePaths(zg, -25, JoinType.Miter, EndType.Polygon, 2, Prec);
                var up = Clipper.InflatePaths(dow, 25, JoinType.Miter, EndType.Polygon, 2, Prec);
                var ring = Clipper.Intersect(up, zg, FillRule.NonZero, Prec);
                foreach (var h in ring.Where(p => Clipper.Area(p) > 1)) outl.Add(new(Pts(h), Clipper.Area(h)));
                gapp = Clipper.Difference(zg, ring, FillRule.NonZero, Prec);
            }

            if (gapp.Sum(p => Math.Abs(Clipper.Area(p))) >= 1)
            {
                double extra = 60;
                for (int pass = 0; pass < (togo ? 2 : 1) && gapp.Sum(p => Math.Abs(Clipper.Area(p))) >= 1; pass++)
                foreach (var pc in pieces)
                {
                    if (pc.Poly == null || pc.Dir.Length < 0.5) continue;
                    // This is a quick reject for pieces wholly outside the zone's box widened by
                    // 100mm.
                    if (pc.Poly.Count == 0 || pc.Poly.Max(q => q.X) < bx0 || pc.Poly.Min(q => q.X) > bx1
                        || pc.Poly.Max(q => q.Y) < by0 || pc.Poly.Min(q => q.Y) > by1) continue;
                    // The reach runs along this piece's own direction.
                    var fwd = pc.Dir; var bx = BandGraph.Perp(fwd);
                    double a0 = double.MaxValue, a1 = double.MinValue, c0 = double.MaxValue, c1 = double.MinValue;
                    foreach (var q0 in pc.Poly) { double a = q0.Dot(fwd), c = q0.Dot(bx); a0 = Math.Min(a0, a); a1 = Math.Max(a1, a); c0 = Math.Min(c0, c); c1 = Math.Max(c1, c); }
                    double e = togo && pass == 1 ? extra : 0; // widen along only on the second pass
                    var rect = Rect(fwd, a0 - e, a1 + e, c0 - extra, c1 + extra);
                    var rg = new PathsD(); rg.Add(rect);
                    var reach = Clipper.Intersect(gapp, rg, FillRule.NonZero, Prec);
                    if (reach.Sum(p => Math.Abs(Clipper.Area(p))) < 1) continue;
                    var pg = new PathsD(); pg.Add(Path(pc.Poly));
                    var u = Clipper.Union(pg, reach, FillRule.NonZero, Prec);
                    // Grow and shrink by 3mm to close hairline notches in the union.
                    var inf = Clipper.InflatePaths(Clipper.InflatePaths(u, 3, JoinType.Miter, EndType.Polygon, 2, Prec),
                        -3, JoinType.Miter, EndType.Polygon, 2, Prec);
                    var rs = inf.Where(p => Clipper.Area(p) > 0).ToList();
                    if (rs.Count != 1) continue; // the union is not one ring
                    var bp = new BandPiece { Poly = Pts(rs[0]), Dir = fwd };
                    Measure(bp);
                    // The length limit is the repeat or the piece's current length, whichever is
                    // larger. A piece already longer than a repeat may still take in width without
                    // growing longer.
                    if (bp.Length > Math.Max(P, a1 - a0) + 0.5 || bp.Across > unitW + 0.5) continue;
                    var np = Pts(rs[0]);
                    // Outlines are stored counter-clockwise, with positive area.
                    if (FollowGeom.Area(np) < 0) np.Reverse();
                    // reach is in this piece's frame (inflation and intersection preserve it)
                    double na0 = double.MaxValue, na1 = double.MinValue, nc0 = double.MaxValue, nc1 = double.MinValue;
                    foreach (var q1 in reach) foreach (var q0 in q1)
                    { double a = q0.x * fwd.X + q0.y * fwd.Y, c = q0.x * bx.X + q0.y * bx.Y; nc0 = Math.Min(nc0, a); nc1 = Math.Max(nc1, a); na0 = Math.Min(na0, c); na1 = Math.Max(na1, c); }
                    // What the piece took is no more than a hair in one direction.
                    bool spanned = Math.Min(na1 - na0, nc1 - nc0) <= hair + 1e-6;
                    pc.Poly = np;
                    // A piece that took in more than a hair is fitted, and an L becomes cut-to-fit.
                    if (!spanned)
                    {
                        pc.Fitted = true;
                        if (pc.Kind == BandPieceKind.Whole) pc.Kind = BandPieceKind.CutToFit;
                    }
                    // The taken part is removed from the remainder, so no later piece takes it
                    // twice.
                    gapp = Clipper.Difference(gapp, reach, FillRule.NonZero, Prec);
                    // The loop stops once less than 1mm² is left.
                    if (gapp.Sum(p => Clipper.Area(p)) < 1) break;
                }
                // Leftovers go back to the gaps list.
                foreach (var p in gapp.Where(p => Clipper.Area(p) > 1))
                    outl.Add(new(Pts(p), Clipper.Area(p)));
            }
        }
        return outl;
    }

    /// <summary>Lay each bare zone of at least MaxBare as cut-to-fit tiles: sliced along the
    /// zone's longest run on the field boundary when that run is at least half a repeat long and
    /// yields tiles, otherwise as a grid along the nearest leg.</summary>
    public static List<BandPiece> Lay(BandGraph g, BandSpec s, IList<List<LayPt>> loops,
        List<KeyValuePair<List<LayPt>, double>> bare, double unitW)
    {
        var re = new List<BandPiece>();

        double P = s.P, J = s.J;
        foreach (var kv in bare)
        {
            if (kv.Value < MaxBare) continue;
            var c = LayMath.Centroid(kv.Key);
            // The nearest point on the legs, sampled every 50mm.
            int best = -1; double bpos = 0, bd = double.MaxValue;
            for (int li = 0; li < g.Legs.Count; li++)
            {
                var lg0 = g.Legs[li];
                // Each leg is sampled at least 3 times, or every 50mm or less on longer legs.
                int m = Math.Max(2, (int)Math.Ceiling(lg0.Len / 50));
                for (int j = 0; j <= m; j++)
                {
                    double sj = lg0.Len * j / m;
                    double d = (lg0.At(sj) - c).Length;
                    if (d < bd) { bd = d; best = li; bpos = sj; }
                }
            }
            if (best < 0) continue;
            var refe = Reference(kv.Key, loops);
            // A reference shorter than half a repeat is not used for slicing.
            if (refe != null && Len(refe) >= P / 2)
            {
                int before = re.Count;
                Slice(re, kv.Key, refe, P, J, best, g.WOf(best), unitW);
                // The grid below is used only when slicing produced no tiles.
                if (re.Count > before) continue;
            }
            g.Legs[best].At(bpos, out var t); var o = BandGraph.Perp(t);
            double w = g.WOf(best);
            // A grid of tiles along the leg's direction at the nearest point.
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            foreach (var q in kv.Key) { double u = q.Dot(t), v = q.Dot(o); u0 = Math.Min(u0, u); u1 = Math.Max(u1, u); v0 = Math.Min(v0, v); v1 = Math.Max(v1, v); }
            // The zone is cut along the leg into tiles of at most P plus one joint. With span
            // 1900, P = 600 and J = 10, that gives ceil(1910/610) = 4 tiles of 475. The 1e-9 keeps
            // an exact fit from adding a tile.
            int X = Math.Max(1, (int)Math.Ceiling((u1 - u0 + J) / (P + J) - 1e-9));
            // Across the leg, the zone is cut into strips no wider than the leg's width.
            int Y = Math.Max(1, (int)Math.Ceiling((v1 - v0) / w - 1e-9));
            // Cells are sized evenly, so every tile in a row is the same length.
            double cx = (u1 - u0) / X, cy = (v1 - v0) / Y;
            var zp = new PathsD(); zp.Add(Path(kv.Key));
            for (int i = 0; i < X; i++) for (int j = 0; j < Y; j++)
            {
                double A = u0 + i * cx, B = A + cx, P0 = v0 + j * cy, P1 = P0 + cy;
                Func<double, double, LayPt> PP = (u, v) => t * u + o * v;
                var pc = new PathD(); pc.Add(new PointD(PP(A, P0).X, PP(A, P0).Y)); pc.Add(new PointD(PP(B, P0).X, PP(B, P0).Y));
                pc.Add(new PointD(PP(B, P1).X, PP(B, P1).Y)); pc.Add(new PointD(PP(A, P1).X, PP(A, P1).Y));
                var pg = new PathsD(); pg.Add(pc); var rr = Clipper.Intersect(pg, zp, FillRule.NonZero, Prec);
                foreach (var piece in rr)
                {
                    // Cut parts under 1mm² are discarded.
                    if (Math.Abs(Clipper.Area(piece)) < 1) continue;
                    var loop = Pts(piece); if (FollowGeom.Area(loop) < 0) loop.Reverse();
                    var bp = new BandPiece { Poly = loop, Kind = BandPieceKind.CutToFit,
                        Run = -2, Leg = best, Width = w, Dir = t, Fitted = true };
                    Measure(bp); re.Add(bp);
                }
            }
        }
        return re;
    }

    static double Len(List<LayPt> p) { double L = 0; for (int i = 1; i < p.Count; i++) L += (p[i] - p[i - 1]).Length; return L; }
    /// <summary>The zone's longest run of edges lying on the field boundary, broken where it
    /// turns by more than 30°.</summary>
    static List<LayPt> Reference(List<LayPt> poly, IList<List<LayPt>> loops)
    {
        int n = poly.Count; if (n < 3) return null;
        var coast = new bool[n];
        for (int i = 0; i < n; i++)
            coast[i] = DistToLoops(loops, poly[i]) < 0.6;
        // An edge is on the boundary when both its ends and its midpoint are.
        var edge = new bool[n];
        for (int i = 0; i < n; i++) edge[i] = coast[i] && coast[(i + 1) % n]
            && DistToLoops(loops, (poly[i] + poly[(i + 1) % n]) * 0.5) < 0.6;
        List<LayPt> best = null; double bestLen = 0;
        // The walk starts just after an edge that is off the boundary, so a run that wraps past
        // the last index stays whole. If every edge is on the boundary, it starts at 0.
        int start = Array.IndexOf(edge, false);  // start after an edge off the boundary
        if (start < 0) start = 0;
        var cur = new List<LayPt>();
        Action close = () => { if (cur.Count >= 2) { double L = Len(cur); if (L > bestLen) { bestLen = L; best = new List<LayPt>(cur); } } cur = new List<LayPt>(); };
        for (int step = 1; step <= n; step++)
        {
            int i = (start + step) % n;
            if (!edge[i]) { close(); continue; }
            var a = poly[i]; var b = poly[(i + 1) % n];
            // A turn of more than 30° between the last edge of the run and this one closes the
            // run. The corner vertex is carried over as the first point of the next run.
            if (cur.Count >= 2)
            {
                var u = cur[cur.Count - 1] - cur[cur.Count - 2];
                var w = b - a;                                    // turn angle
                if (Math.Abs(Math.Atan2(u.Cross(w), u.Dot(w))) * 180 / Math.PI > 30)
                {
                    // Part the run at the corner.
                    var corner = cur[cur.Count - 1];
                    close();
                    cur.Add(corner);
                }
            }
            if (cur.Count == 0) cur.Add(a);
            cur.Add(b);
        }
        close(); return best;
    }
    static LayPt At(List<LayPt> p, double s, out LayPt t)
    {
        for (int i = 1; i < p.Count; i++)
        { var e = p[i] - p[i - 1]; double L = e.Length; if (L < 1e-9) continue;
          // The last segment stretches to take any distance past the end, so At clamps to the
          // reference's endpoint.
          if (s <= L || i == p.Count - 1) { t = e * (1 / L); return p[i - 1] + t * Math.Min(s, L); } s -= L; }
        // If every segment is degenerate, the last point is returned with a unit x direction.
        t = new LayPt(1, 0); return p[p.Count - 1];
    }
    /// <summary>Slice a zone along its reference into X tiles of at most P + J each, cut across
    /// the reference at each division; every tile is then split across into strips no wider
    /// than the band or the unit, whichever is larger.</summary>
    static void Slice(List<BandPiece> o, List<LayPt> poly, List<LayPt> refe,
        double P, double J, int leg, double w, double unitW)
    {
        double A = Len(refe);
        // This uses the same count rule as the grid: span plus one joint, over a repeat plus a
        // joint.
        int X = Math.Max(1, (int)Math.Ceiling((A + J) / (P + J) - 1e-9));
        // The first and last cuts are pushed well past the reference's ends.
        double ext = 4 * Math.Max(w, 300);
        var slices = new List<LayPt[]>(); // refe point and normal, one per division
        var s0 = At(refe, 0, out var t0);
        var s1 = At(refe, A, out var t1);
        // The first and last cut lines move outward along the end tangents, so parts of the zone
        // beyond the reference still fall into the end tiles.
        slices.Add(new[] { s0 - t0 * ext, BandGraph.Perp(t0) });
        for (int i = 1; i < X; i++)
        {
            var p = At(refe, A * i / X, out var nrm);
            slices.Add(new[] { p, BandGraph.Perp(nrm) });
        }
        slices.Add(new[] { s1 + t1 * ext, BandGraph.Perp(t1) });
        var pg = new PathsD();
        pg.Add(Path(poly));
        for (int i = 0; i + 1 < slices.Count; i++)
        {
            var (p, n) = (slices[i][0], slices[i][1]);
            var (q, r) = (slices[i + 1][0], slices[i + 1][1]);
            var rect = new PathD();
            rect.Add(new PointD((p - n * ext).X, (p - n * ext).Y));
            rect.Add(new PointD((q - r * ext).X, (q - r * ext).Y));
            rect.Add(new PointD((q + r * ext).X, (q + r * ext).Y));
            rect.Add(new PointD((p + n * ext).X, (p + n * ext).Y));
            var rg = new PathsD(); rg.Add(rect);
            // The reference's direction at the middle of this tile.
            At(refe, A * (i + 0.5) / X, out var tm);
            var rr = Clipper.Intersect(rg, pg, FillRule.NonZero, Prec);
            foreach (var piece in rr)
            {
                if (Math.Abs(Clipper.Area(piece)) < 1) continue;
                var nn = BandGraph.Perp(tm);
                double na0 = piece.Min(x => x.x * nn.X + x.y * nn.Y);
                double na1 = piece.Max(x => x.x * nn.X + x.y * nn.Y);
                // The 1 of margin on each side makes the strip rectangles cover the tile's full
                // length.
                double ta0 = piece.Min(x => x.x * tm.X + x.y * tm.Y) - 1;
                double ta1 = piece.Max(x => x.x * tm.X + x.y * tm.Y) + 1;
                // The tile is cut across into W equal strips, none wider than the larger of the
                // band width and the unit width. A single strip keeps the tile whole.
                int W = Math.Max(1, (int)Math.Ceiling((na1 - na0) / Math.Max(w, unitW) - 1e-6));
                double cw = (na1 - na0) / W;
                var ic = W == 1 ? new PathsD { piece }
                    : new PathsD();
                for (int j = 0; W > 1 && j < W; j++)
                {
                    var r1 = new PathsD();
                    r1.Add(piece);
                    var rw = new PathsD();
                    rw.Add(Rect(tm, ta0, ta1, na0 + j * cw, na0 + (j + 1) * cw));
                    ic.AddRange(Clipper.Intersect(r1, rw, FillRule.NonZero, Prec));
                }
                foreach (var d in ic)
                {
                    if (Math.Abs(Clipper.Area(d)) < 1) continue;
                    var loop = Pts(d); if (FollowGeom.Area(loop) < 0) loop.Reverse();
                    var pc = new BandPiece { Poly = loop, Kind = BandPieceKind.CutToFit,
                        Run = -2, Leg = leg, Width = w, Dir = tm, Fitted = true };
                    Measure(pc); o.Add(pc);
                }
            }
        }
    }

    /// <summary>Along-direction depth and across-direction width.</summary>
    public static void Measure(BandPiece pc)
    {
        var d = pc.Dir; var o = BandGraph.Perp(d);
        double a0 = double.MaxValue, a1 = double.MinValue, c0 = double.MaxValue, c1 = double.MinValue;
        foreach (var q in pc.Poly)
        { var a = q.Dot(d); var c = q.Dot(o); a0 = Math.Min(a0, a); a1 = Math.Max(a1, a); c0 = Math.Min(c0, c); c1 = Math.Max(c1, c); }
        // Left and Right are both set to the full length here.
        pc.Length = a1 - a0; pc.Across = c1 - c0; pc.Left = pc.Right = pc.Length;
        // Mid is the centre of the piece's box in its own frame, turned back to drawing
        // coordinates.
        pc.Mid = d * ((a0 + a1) / 2) + o * ((c0 + c1) / 2);
    }

    /// <summary>Merge each small fitted piece into the neighbour its 3mm-grown outline overlaps
    /// most, where the union stays one ring no longer than a repeat, no wider than a unit and
    /// does not break; a piece with no such neighbour is flagged as a sliver.</summary>
    public static void Merge(List<BandPiece> pieces,
        double P, double unitW, out int merged, out int flagged)
    {
        merged = flagged = 0;
        // Each pass either removes one piece or flags one, and flagged pieces are never picked
        // again. The piece count therefore bounds the passes.
        for (int pass = 0; pass < pieces.Count; pass++)
        {
            // The search is repeated every pass because the list and the outlines change after
            // each merge.
            var q = pieces.FirstOrDefault(p => p.Fitted && !p.Flagged && Small(p, P));
            if (q == null) break;
            BandPiece best = null; double bestA = 0; PathD bestP = null;
            var gp = new PathsD();
            gp.Add(Path(q.Poly));
            // Growing by 3mm lets pieces that only touch, or sit across a hairline gap, register
            // an overlap.
            var grown = Clipper.InflatePaths(gp, 3, JoinType.Miter, EndType.Polygon, 2, Prec);
            foreach (var p in pieces)
            {
                if (ReferenceEquals(p, q) || p.Poly == null) continue;
                var cover = grown;
                var pp = new PathsD();
                pp.Add(Path(p.Poly));
                double ov = Clipper.Intersect(cover, pp, FillRule.NonZero, Prec).Sum(r => Math.Abs(Clipper.Area(r)));
                if (ov < 1) continue;
                var u = new PathsD();
                u.Add(Path(q.Poly));
                u.Add(Path(p.Poly));
                // The union has no clip paths. Both outlines go in as subjects.
                var un = Clipper.Union(u, default, FillRule.NonZero, Prec);
                // Grow and shrink by 3mm to close the seam between the two.
                var u1 = Clipper.InflatePaths(Clipper.InflatePaths(un, 3, JoinType.Miter,
                    EndType.Polygon, 2, Prec), -3, JoinType.Miter, EndType.Polygon, 2, Prec);
                // A union that falls apart into several rings would not be one piece, so this
                // neighbour is skipped.
                if (u1.Count(r => Clipper.Area(r) > 0) != 1) continue; // not one ring: keep both
                var up = u1.First(r => Clipper.Area(r) > 0);
                var m = new BandPiece { Poly = Pts(up), Dir = p.Dir.Length > 0.5 ? p.Dir : q.Dir };
                Measure(m);
                if (m.Length <= P + 0.5 && m.Across <= unitW + 0.5)
                {
                    m.Width = p.Width > 0 ? p.Width : q.Width;
                    // A merged outline that BandNeedle judges to break is not a candidate.
                    if (BandNeedle.Breaks(m)) continue;
                    // The neighbour with the largest overlap wins.
                    if (ov > bestA) { bestA = ov; best = p; bestP = up; }
                }
            }
            if (best == null)
            {
                // No neighbour to absorb it — surface it for review instead.
                q.Flagged = true; q.Kind = BandPieceKind.Sliver;
                // A flagged piece records whether it breaks on its own.
                q.Tail = BandNeedle.Breaks(q);
                flagged++; continue;
            }
            var pi = Pts(bestP);
            if (FollowGeom.Area(pi) < 0) pi.Reverse();
            best.Poly = pi; best.Fitted = true;
            if (best.Kind == BandPieceKind.Whole || best.Kind == BandPieceKind.Sliver) best.Kind = BandPieceKind.CutToFit;
            var saved = best.Dir;
            // Measure reads Dir but never writes it. Restoring it keeps the neighbour's laying
            // direction for the merged piece.
            Measure(best); best.Dir = saved;   // the union changed the footprint, not the direction
            pieces.Remove(q); merged++;
        }
    }

    static bool Small(BandPiece p, double P)
    {
        if (p.Dir.Length < 0.5) return false;
        var pc = new BandPiece { Poly = p.Poly, Dir = p.Dir };
        Measure(pc);
        // Small means under a third of a repeat along or a third of its width across. With P = 600
        // that is under 200 along.
        return pc.Length < P / 3 - 1e-6 || pc.Across < p.Width / 3 - 1e-6;
    }


}
