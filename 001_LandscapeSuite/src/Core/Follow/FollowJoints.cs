namespace LandscapeSuite.Core.Follow;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

/// <summary>Where the units meet: the joint lines of exactly what Follow built.
/// Every piece side that is not on a rim loop and not shared inside the piece is
/// one joint line. The rim is drawn whole; rim edges are not joints.</summary>
public static class FollowJoints
{
    /// <summary>
    /// Points are keyed on coordinates rounded to 0.1, so ends that differ by less than about 0.05
    /// share a key and the sides are treated as one.
    /// </summary>
    private static string Key(LayPt p) => Math.Round(p.X, 1).ToString(CultureInfo.InvariantCulture)
        + "," + Math.Round(p.Y, 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>Sag allowed on the chords of a round, and the largest deviation
    /// (half the radial spread plus the sag) at which ring joints are redrawn as one round.</summary>
    public const double RingSag = 0.5, RingDev = 2.0;

    /// <summary>The joint lines; a side is on the rim within <paramref name="tol" /> (<see cref="OnPoly" />).
    /// <paramref name="gap" /> &gt; 0 takes every face in by half of it at its own joints.</summary>
    public static List<LayPt[]> Joints(FollowLay r, IEnumerable<IList<LayPt>> loops,
        double tol = 1.0, double gap = 0)
        => Joints(r, loops, tol, gap, true);

    /// <param name="rings">False: joints on a piece's ring stay plain lines and are
    /// not redrawn as chords of one round.</param>
    public static List<LayPt[]> Joints(FollowLay r, IEnumerable<IList<LayPt>> loops,
        double tol, double gap, bool rings)
    {
        var rim = loops.ToList();
        var seen = new HashSet<string>();
        var joints = new List<LayPt[]>();
        var rs = rings ? new Dictionary<string, RingSet>() : null;
        foreach (FollowPiece pc in r.Pieces)
        {
            foreach (KeyValuePair<List<LayPt>, bool[]> side in Sides(pc, rim, tol))
            {
                List<LayPt> pl = side.Key;
                bool[] jt = side.Value;
                // The inset list has the same count and order as the polygon, so a side's flag at
                // i still picks the side from ins[i] to ins[i+1].
                List<LayPt> ins = gap > 0 ? Inset(pl, jt, gap / 2) : pl;
                for (int i = 0; i < pl.Count; i++)
                {
                    if (!jt[i]) continue;
                    LayPt s = ins[i], e = ins[(i + 1) % ins.Count];
                    // Only an ungapped layout removes duplicates: once inset, the two faces' sides
                    // no longer coincide and both lines are kept.
                    if (gap <= 0)
                    { // coincident edges of two pieces: one line
                        string fw = Key(s) + "|" + Key(e), bw = Key(e) + "|" + Key(s);
                        // The key is the smaller of the two directions, so a side walked either
                        // way by its two pieces adds one line.
                        if (!seen.Add(string.CompareOrdinal(fw, bw) < 0 ? fw : bw)) continue;
                    }
                    // With rings off, rs is null and every joint is a plain line.
                    if (rs != null && pc.Ring.HasValue
                        && OnRing(pc.Ring.Value, s, e))
                    { // an arc, not a chord: it is held as its round part
                        LayPt c = pc.Ring.Value;
                        string ck = Key(c);
                        // Sides are grouped by the rounded centre, so pieces on one ring centre
                        // share one set even when they are separate pieces.
                        if (!rs.TryGetValue(ck, out RingSet set))
                            rs[ck] = set = new RingSet { C = c };
                        set.Sides.Add([s, e]);
                    }
                    else joints.Add([s, e]);
                }
            }
        }
        // The plain joints are merged before the ring lines are added, so ring chords are never
        // merged with them.
        List<LayPt[]> bent = BandPattern.Merge(joints);
        if (rs != null)
            foreach (RingSet set in rs.Values)
                bent.AddRange(RingLines(set, gap));
        return bent;
    }

    /// <summary>The joints on one ring, grouped into courses by their mean radius.
    /// A course close enough to one round is redrawn as its chords when that takes
    /// fewer lines; otherwise its sides are merged as they are.</summary>
    private static List<LayPt[]> RingLines(RingSet rs, double gap)
    {
        LayPt c = rs.C;
        var uses = new List<LayPt[]>();
        // sides in order of mean radius; neighbours closer than the reach are one course
        var sides = rs.Sides
            .Select(s => new { s, Lo = SegDist(c, s[0], s[1]), Hi = Math.Max((s[0] - c).Length, (s[1] - c).Length) })
            .OrderBy(x => (x.Lo + x.Hi) / 2).ToList();
        // Courses are split by mean radius: half the gap clamped to 0.25..3 on a gapped layout, or
        // 3 without a gap. Gap 10 gives 3; gap 0.2 gives 0.25.
        double reach = gap > 0 ? Math.Max(0.25, Math.Min(3.0, gap / 2)) : 3.0;
        for (int i = 0, j; i < sides.Count; i = j)
        {
            for (j = i + 1; j < sides.Count
                && (sides[j].Lo + sides[j].Hi) / 2 - (sides[j - 1].Lo + sides[j - 1].Hi) / 2 <= reach; j++) { }
            var seg = sides.GetRange(i, j - i);
            double lo = seg.Min(x => x.Lo), hi = seg.Max(x => x.Hi), R = (lo + hi) / 2;
            // within the deviation limit, sized at the course's mean radius
            List<LayPt[]> ch = (hi - lo) / 2 + RingSag <= RingDev && R > 1
                ? Chords(c, R, seg.Select(x => x.s)) : null;
            // Chords are used only when they take fewer lines than the course's sides; on a tie
            // the sides are kept.
            if (ch != null && ch.Count < seg.Count) uses.AddRange(ch);
            else uses.AddRange(BandPattern.Merge(seg.Select(x => x.s).ToList()));
        }
        return uses;
    }

    /// <summary>The angular spans the sides cover on a circle of radius <paramref name="R" />,
    /// joined, and cut into even chords that sag no more than <see cref="RingSag" />.</summary>
    private static List<LayPt[]> Chords(LayPt c, double R, IEnumerable<LayPt[]> sides)
    {
        const double tau = 2 * Math.PI;
        var arcs = new List<double[]>();
        foreach (LayPt[] s in sides)
        {
            double a0 = Math.Atan2(s[0].Y - c.Y, s[0].X - c.X);
            double d = Math.Atan2(s[1].Y - c.Y, s[1].X - c.X) - a0;
            while (d > Math.PI) d -= tau;   // shortest way round, either way
            while (d <= -Math.PI) d += tau;
            // Each span is stored low to high, whichever way the side runs.
            double lo0 = d >= 0 ? a0 : a0 + d, hi0 = lo0 + Math.Abs(d);
            while (lo0 < 0) { lo0 += tau; hi0 += tau; }
            while (lo0 >= tau) { lo0 -= tau; hi0 -= tau; }
            // A span past a full turn is cut at zero into two, so every span lies inside [0, tau].
            if (hi0 > tau) { arcs.Add([lo0, tau]); arcs.Add([0, hi0 - tau]); }
            else arcs.Add([lo0, hi0]);
        }
        arcs.Sort((p, q) => p[0].CompareTo(q[0]));
        // The joining gap is 0.05 measured along the arc, turned into an angle for this radius.
        double eps = 0.05 / R;  // spans this close are one arc
        var joined = new List<double[]>();
        foreach (double[] a in arcs)
            if (joined.Count > 0 && a[0] <= joined[joined.Count - 1][1] + eps)
                joined[joined.Count - 1][1] = Math.Max(joined[joined.Count - 1][1], a[1]);
            else joined.Add([a[0], a[1]]);
        // an arc across angle zero is one arc
        if (joined.Count > 1 && joined[0][0] <= eps && joined[joined.Count - 1][1] >= tau - eps)
        {
            // The last arc is given a negative start, so it runs on into the first arc across
            // zero.
            joined[0][0] = joined[joined.Count - 1][0] - tau;
            joined.RemoveAt(joined.Count - 1);
        }
        // the angle a chord may span at the allowed sag
        double ang = 2 * Math.Acos(1 - RingSag / R);
        var lines = new List<LayPt[]>();
        foreach (double[] arc in joined)
        {
            double span = arc[1] - arc[0];
            if (span <= 1e-12) continue;
            // a full turn closes on its start point
            bool closed = span >= tau - eps;
            if (closed) span = tau;
            // A closed round takes at least 3 chords so it stays a polygon.
            int n = Math.Max(closed ? 3 : 1, (int)Math.Ceiling(span / ang));
            LayPt p = At(c, R, arc[0]);
            for (int i = 1; i <= n; i++)
            {
                // The last chord of a closed round reuses the start point exactly, so no rounding
                // gap is left.
                LayPt q = closed && i == n ? At(c, R, arc[0]) : At(c, R, arc[0] + span * i / n);
                lines.Add([p, q]);
                p = q;
            }
        }
        return lines;
    }

    private static LayPt At(LayPt c, double R, double a) => new(c.X + R * Math.Cos(a), c.Y + R * Math.Sin(a));

    /// <summary>
    /// Distance from p to the nearest point of segment ab; a zero-length segment measures to a.
    /// </summary>
    private static double SegDist(LayPt p, LayPt a, LayPt b)
    {
        LayPt ab = b - a;
        double t2 = ab.Dot(ab), t = t2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(ab) / t2));
        return ((a + ab * t) - p).Length;
    }

    /// <summary>A side whose ends lie at the same distance from the ring centre.</summary>
    private static bool OnRing(LayPt c, LayPt a, LayPt b)
    {
        double d = (b - a).Length, da = (a - c).Length, db = (b - c).Length;
        // Ends within max(0.05, 2% of the side length) of the same radius count as on the ring;
        // sides of zero length or within 1 of the centre never do.
        return d > 1e-6 && da > 1 && db > 1 && Math.Abs(da - db) <= Math.Max(0.05, 0.02 * d);
    }

    /// <summary>The joint sides found on one ring, keyed by its centre.</summary>
    private sealed class RingSet
    {
        public LayPt C;
        public List<LayPt[]> Sides = [];
    }

    /// <summary>Each piece polygon with a flag per side: true where the side is a joint.</summary>
    private static System.Collections.Generic.IEnumerable<KeyValuePair<List<LayPt>, bool[]>> Sides(
        FollowPiece pc, List<IList<LayPt>> rims, double tol)
    {
        var raw = new List<List<LayPt>> { pc.Poly };
        if (pc.Extra != null) raw.AddRange(pc.Extra);
        var polys = new List<List<LayPt>>();
        var inPiece = new Dictionary<string, int>();
        foreach (List<LayPt> poly0 in raw)
        {
            var poly = new List<LayPt>();
            foreach (LayPt v in poly0)
            { // points closer than 1 are one vertex
                if (poly.Count != 0 && (v - poly[poly.Count - 1]).Length < 1) continue;
                poly.Add(v);
            }
            while (poly.Count > 2 && (poly[0] - poly[poly.Count - 1]).Length < 1) poly.RemoveAt(poly.Count - 1);
            if (poly.Count < 3) continue;
            polys.Add(poly);
            for (int i = 0; i < poly.Count; i++)
            { // a side two of the piece's polygons share lies inside the piece
                string sk = SideKey(poly[i], poly[(i + 1) % poly.Count]);
                // Counts are kept across all of the piece's polygons; a count above 1 means a side
                // shared inside the piece, which is not a joint.
                inPiece[sk] = inPiece.TryGetValue(sk, out int v) ? v + 1 : 1;
            }
        }
        foreach (List<LayPt> pl in polys)
        {
            var jt = new bool[pl.Count];
            for (int i = 0; i < pl.Count; i++)
            {
                LayPt a = pl[i], b = pl[(i + 1) % pl.Count];
                // A side is a joint only when its midpoint is farther than tol from every rim
                // loop.
                if (inPiece[SideKey(a, b)] > 1) continue;
                LayPt mid = (a + b) * 0.5;
                bool rimmed = false;
                foreach (IList<LayPt> rim in rims)
                    if (OnPoly(rim, mid, tol)) { rimmed = true; break; }
                jt[i] = !rimmed;
            }
            yield return new KeyValuePair<List<LayPt>, bool[]>(pl, jt);
        }
    }

    /// <summary>Side key, direction-independent: a side and its reverse have one key.</summary>
    private static string SideKey(LayPt a, LayPt b)
    {
        string fw = Key(a) + "|" + Key(b), bw = Key(b) + "|" + Key(a);
        return string.CompareOrdinal(fw, bw) < 0 ? fw : bw;
    }

    /// <summary>Polygon with its joint edges pulled in along the inward normal
    /// (miter joins; edges that are not joints stay put).</summary>
    private static List<LayPt> Inset(IList<LayPt> pl, bool[] joint, double half)
    {
        int n = pl.Count;
        double area = 0;
        for (int i = 0; i < n; i++) area += pl[i].Cross(pl[(i + 1) % n]);
        // The sign of the shoelace sum sets the inward normal for either winding.
        double dir = area >= 0 ? 1 : -1;
        var d = new LayPt[n];
        var nrm = new LayPt[n];
        var amt = new double[n];
        for (int i = 0; i < n; i++)
        {
            LayPt e = pl[(i + 1) % n] - pl[i];
            double m = e.Length;
            d[i] = m > 1e-9 ? e * (1 / m) : new LayPt(1, 0);
            nrm[i] = new LayPt(-d[i].Y * dir, d[i].X * dir);
            amt[i] = joint[i] ? half : 0;
        }
        var outp = new List<LayPt>(n);
        for (int i = 0; i < n; i++)
        {
            int p = (i - 1 + n) % n;
            LayPt a = pl[p] + nrm[p] * amt[p], b = pl[i] + nrm[i] * amt[i];
            double den = d[p].Cross(d[i]);
            // Where neighbouring sides are parallel, the vertex is moved by the larger of the two
            // offsets instead of a miter.
            if (Math.Abs(den) < 1e-6) outp.Add(pl[i] + nrm[i] * Math.Max(amt[p], amt[i]));
            else outp.Add(a + d[p] * ((b - a).Cross(d[i]) / den));
        }
        return outp;
    }

    /// <summary>The faces, inset like <see cref="Joints(FollowLay, IEnumerable{IList{LayPt}}, double, double)" />:
    /// on a gapped layout each face less half the gap at its joints.</summary>
    public static List<List<LayPt>> Tiles(FollowLay r, IEnumerable<IList<LayPt>> loops, double gap,
        double tol = 1.0)
    {
        var rim = loops.ToList();
        var tiles = new List<List<LayPt>>();
        foreach (FollowPiece pc in r.Pieces)
            foreach (KeyValuePair<List<LayPt>, bool[]> side in Sides(pc, rim, tol))
                tiles.Add(gap > 0 ? Inset(side.Key, side.Value, gap / 2) : side.Key);
        return tiles;
    }

    /// <summary>The joints grouped into pattern families (<see cref="BandPattern.Families" />).</summary>
    public static List<PatFamily> Families(FollowLay r, IEnumerable<IList<LayPt>> loops,
        double gap = 0)
        => BandPattern.Families(Joints(r, loops, 1.0, gap), new LayPt(0, 0));

    private static bool OnPoly(IList<LayPt> rim, LayPt p, double tol)
    {
        for (int i = 0; i < rim.Count; i++)
        {
            LayPt a = rim[i], ab = rim[(i + 1) % rim.Count] - a;
            double t2 = ab.Dot(ab);
            double t = t2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(ab) / t2));
            if ((a + ab * t - p).Length <= tol) return true;
        }
        return false;
    }
}
