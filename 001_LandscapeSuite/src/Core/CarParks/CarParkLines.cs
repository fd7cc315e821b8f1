using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// Plans which bay sides are drawn as lines, so that a shared side is drawn once,
    /// and counts coincident or near-parallel lines of a car park.
    /// </summary>
    public static class CarParkLines
    {
        /// <summary>Touch tolerance in mm.</summary>
        public const double Tol = 0.5;
        /// <summary>Distance in mm at or below which two lines count as coincident.</summary>
        public const double Exact = 0.1;
        /// <summary>Distance in mm below which a line counts as near another.</summary>
        public const double Near = 200;

        /// <summary>Default drawn sides of a bay: all four when closed, else three, leaving out side 2 for an open back and side 0 otherwise.</summary>
        public static bool[] BaseOf(bool closed, bool openBack)
        {
            if (closed) return new[] { true, true, true, true };
            return openBack ? new[] { true, true, false, true } : new[] { false, true, true, true };
        }

        private struct Seg
        {
            public LayPt A, B;
            public int Owner;
            public bool Island;
        }

        /// <summary>Adds the straight sides of the island outlines to the hash.</summary>
        private static void IslandSegs(IList<CarParkIslandBlock.Rounded> islands, Hash h)
        {
            if (islands == null) return;
            for (int k = 0; k < islands.Count; k++)
            {
                var isl = islands[k];
                if (isl == null || isl.Pts.Count < 2) continue;
                int n = isl.Pts.Count;
                for (int i = 0; i < n; i++)
                {
                    // Bulged sides are arcs, not straight segments.
                    if (Math.Abs(i < isl.Bulges.Count ? isl.Bulges[i] : 0) > 1e-9) continue;
                    // A negative owner marks an island side.
                    h.Add(new Seg { A = isl.Pts[i], B = isl.Pts[(i + 1) % n], Owner = -1 - k, Island = true });
                }
            }
        }

        /// <summary>Do two points lie within <paramref name="tol"/> of the same segment, i.e. do they share it?</summary>
        private static bool Holds(Seg s, LayPt a, LayPt b, double tol) =>
            CarParkGeom.SegDist(a, s.A, s.B) <= tol && CarParkGeom.SegDist(b, s.A, s.B) <= tol;

        /// <summary>
        /// Bay indices in a stable order: by Id, then by rounded centroid.
        /// </summary>
        private static int[] Order(IList<CarParkLineBay> bays) =>
            Enumerable.Range(0, bays.Count)
                .OrderBy(i => bays[i].Id ?? "", StringComparer.Ordinal)
                .ThenBy(i => bays[i].Q == null ? 0 : Math.Round(CarParkGeom.Centroid(bays[i].Q).X, 1))
                .ThenBy(i => bays[i].Q == null ? 0 : Math.Round(CarParkGeom.Centroid(bays[i].Q).Y, 1)).ToArray();

        /// <summary>
        /// Decides for each bay side whether it is drawn whole, in parts or not at all, so that no line is drawn twice,
        /// and flags bay corners that lie on another bay's side or on an island side.
        /// </summary>
        public static List<CarParkLinePlan> Plan(IList<CarParkLineBay> bays, IList<CarParkIslandBlock.Rounded> islands)
        {
            var plans = new List<CarParkLinePlan>();
            if (bays == null) return plans;
            for (int i = 0; i < bays.Count; i++) plans.Add(new CarParkLinePlan());

            var island = new Hash(); IslandSegs(islands, island);
            // placed holds only lines already drawn and grows as bays are processed; owned holds
            // every side of every bay, drawn or not, and is used only for the corner flags.
            var placed = new Hash(); var owned = new Hash();
            for (int o = 0; o < bays.Count; o++)
            {
                var q = bays[o].Q; if (q == null || q.Count < 4) continue;
                for (int s = 0; s < 4; s++)
                    owned.Add(new Seg { A = q[s], B = q[(s + 1) % 4], Owner = o });
            }

            // Bays are processed in a stable order because the first bay to claim a shared side
            // draws it and later bays draw only what is left, so the order decides which bay owns
            // each shared line.
            foreach (int bi in Order(bays))
            {
                var q = bays[bi].Q; if (q == null || q.Count < 4) continue;
                // A bay without Base falls back to the three-side default with side 0 left out.
                var b = bays[bi].Base ?? BaseOf(false, false);
                for (int s = 0; s < 4; s++)
                {
                    if (!b[s]) continue;                              // only the bay's own drawn sides
                    var a = q[s]; var c = q[(s + 1) % 4];
                    double L = CarParkGeom.Dist(a, c);
                    // Sides shorter than Tol (0.5 mm) are degenerate and are skipped, which also
                    // keeps the division by L defined.
                    if (L < Tol) continue;
                    var u = (c - a) * (1.0 / L);

                    // Intervals of this side already covered by island sides or other bays' lines.
                    var cov = new List<double[]>();
                    // The other segment is clipped to this side's range and covers it only if both clipped ends lie on the side.
                    Action<Seg> add = sg =>
                    {
                        // p1 and p2 project the other segment's ends onto this side's direction,
                        // in mm from corner a; a segment perpendicular to the side projects to one
                        // point and covers nothing.
                        double p1 = (sg.A - a).Dot(u), p2 = (sg.B - a).Dot(u);
                        if (Math.Abs(p2 - p1) < 1e-9) return;
                        // The projection is clipped to 0..L; an overlap of Tol (0.5 mm) or less is
                        // ignored, so segments meeting at a shared corner do not count as cover.
                        double lo = Math.Max(0, Math.Min(p1, p2)), hi = Math.Min(L, Math.Max(p1, p2));
                        if (hi - lo <= Tol) return;
                        Func<double, LayPt> pt = t => sg.A + (sg.B - sg.A) * ((t - p1) / (p2 - p1));
                        // Both clipped ends must lie within Tol of the side's line, so a crossing
                        // or merely parallel segment nearby adds no cover.
                        if (Math.Abs(u.Cross(pt(lo) - a)) > Tol || Math.Abs(u.Cross(pt(hi) - a)) > Tol) return;
                        cov.Add(new[] { lo, hi });
                    };
                    foreach (int ix in island.Near(a, c, Tol)) add(island.Segs[ix]);
                    // Lines already placed by other bays.
                    foreach (int ix in placed.Near(a, c, Tol))
                        if (placed.Segs[ix].Owner != bi) add(placed.Segs[ix]);

                    var free = Free(cov, L);
                    if (free.Count == 0) continue;
                    // A single free piece that reaches within Tol of both ends counts as the whole
                    // side; the side is then drawn whole and Parts stays null for it.
                    if (free.Count == 1 && free[0][0] <= Tol && free[0][1] >= L - Tol)
                    {
                        plans[bi].Drawn[s] = true;
                        placed.Add(new Seg { A = a, B = c, Owner = bi });
                        continue;
                    }
                    // The free pieces, as fractions of the side.
                    plans[bi].Parts[s] = free.Select(f => new[] { f[0] / L, f[1] / L }).ToList();
                    // The free pieces are placed as their own segments so that later bays see
                    // exactly what was drawn, not the full side.
                    foreach (var f in free) placed.Add(new Seg { A = a + u * f[0], B = a + u * f[1], Owner = bi });
                }
            }

            // Flag corners that lie on another bay's side or on an island side.
            for (int bi = 0; bi < bays.Count; bi++)
            {
                var q = bays[bi].Q; if (q == null || q.Count < 4) continue;
                for (int s = 0; s < 4; s++)
                {
                    var a = q[s];
                    bool hit = false;
                    // Querying with a == a checks only the cells around the corner, padded by Tol.
                    foreach (int ix in owned.Near(a, a, Tol))
                    {
                        var other = owned.Segs[ix];
                        // Flags the corner if it lies within Tol of any side of another bay, drawn
                        // or not; sides of the same bay are skipped because each corner always
                        // lies on two of them.
                        if (other.Owner != bi && CarParkGeom.SegDist(a, other.A, other.B) <= Tol) { hit = true; break; }
                    }
                    if (!hit)
                        foreach (int ix in island.Near(a, a, Tol))
                            if (CarParkGeom.SegDist(a, island.Segs[ix].A, island.Segs[ix].B) <= Tol) { hit = true; break; }
                    plans[bi].Break[s] = hit;
                }
            }
            return plans;
        }

        /// <summary>Maps a plan's drawn sides and corner flags onto the block's edges and corners, mirrored when flipped.</summary>
        public static void ToBlock(bool flip, CarParkLinePlan p, out bool[] e, out bool[] v)
        {
            e = new bool[4];
            v = new bool[4];
            if (p == null) return;
            if (!flip)
            {
                for (int s = 0; s < 4; s++) { e[s] = p.Drawn[s]; v[s] = p.Break[s]; }
                return;
            }
            // sides 1 and 3 swap
            e[0] = p.Drawn[0]; e[1] = p.Drawn[3]; e[2] = p.Drawn[2]; e[3] = p.Drawn[1];
            // corners swap in pairs
            v[0] = p.Break[1]; v[1] = p.Break[0]; v[2] = p.Break[3]; v[3] = p.Break[2];
        }

        /// <summary>Same mapping, also for the partial-side ranges; a flipped range is reversed along its side.</summary>
        public static void ToBlock(bool flip, CarParkLinePlan p, out bool[] e, out bool[] v, out List<double[]>[] parts)
        {
            ToBlock(flip, p, out e, out v);
            parts = new List<double[]>[4];
            if (p == null || p.Parts == null) return;
            // When flipped, block side 1 takes plan side 3 and block side 3 takes plan side 1;
            // sides 0 and 2 stay in place.
            int[] map = flip ? new[] { 0, 3, 2, 1 } : new[] { 0, 1, 2, 3 };
            for (int s = 0; s < 4; s++)
            {
                var x = p.Parts[map[s]]; if (x == null) continue;
                // Mirroring maps a fraction f to 1 - f, so a range's ends swap; with several
                // ranges, the list is re-sorted by start.
                parts[s] = flip
                    ? x.Select(f => new[] { 1 - f[1], 1 - f[0] }).OrderBy(f => f[0]).ToList()
                    : x.Select(f => new[] { f[0], f[1] }).ToList();
            }
        }

        /// <summary>Merge the covered intervals and return the gaps left between them that are at least 1 mm long.</summary>
        private static List<double[]> Free(List<double[]> cov, double L)
        {
            var free = new List<double[]>();
            double at = 0;
            foreach (var c in cov.OrderBy(x => x[0]))
            {
                // Gaps under 1 mm are dropped, so slivers between covers are never drawn; at only
                // moves forward, so overlapping covers merge.
                if (c[0] - at >= 1.0) free.Add(new[] { at, c[0] });
                at = Math.Max(at, c[1]);
            }
            // Example: L = 5000 with covers 0..2000 and 1500..3000 leaves one free piece,
            // 3000..5000.
            if (L - at >= 1.0) free.Add(new[] { at, L });
            return free;
        }

        /// <summary>A corner flag only counts where both sides meeting at that corner are drawn.</summary>
        private static bool[] Effective(bool[] e, bool[] v)
        {
            var o = new bool[4];
            // Corner s joins side s - 1 (as (s + 3) % 4) and side s, so a flag matters only where
            // both of those sides are drawn.
            for (int s = 0; s < 4; s++) o[s] = v != null && v[s] && e[s] && e[(s + 3) % 4];
            return o;
        }

        /// <summary>
        /// "" when the drawn sides equal the base block and no corner flag counts; otherwise "L" followed by the
        /// lowercase hex mask of the drawn sides and the hex mask of the counting corner flags.
        /// </summary>
        public static string Word(bool[] e, bool[] v, bool[] baseBlock)
        {
            var b = Effective(e, v);
            bool same = true;
            // A counting corner flag makes the word non-empty even when the drawn sides match the
            // base block.
            for (int s = 0; s < 4; s++) if (e[s] != baseBlock[s] || b[s]) same = false;
            if (same) return "";
            int ge = 0, be = 0;
            for (int s = 0; s < 4; s++) { if (e[s]) ge |= 1 << s; if (b[s]) be |= 1 << s; }
            // Example: sides 0, 1 and 3 drawn with only corner 1 counting gives "Lb2".
            return "L" + ge.ToString("x") + be.ToString("x");
        }

        /// <summary>
        /// Full word including partial ranges: a hash of the ranges is appended, so blocks that differ only in
        /// how a side is cut get different words.
        /// </summary>
        public static string Word(bool[] e, bool[] v, List<double[]>[] parts, bool[] baseBlock)
        {
            string w = Word(e, v, baseBlock);
            if (parts == null || parts.All(x => x == null)) return w;
            var iv = CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            for (int s = 0; s < 4; s++)
            {
                if (parts[s] == null) continue;
                sb.Append(s).Append(':');
                // Fixed invariant formatting with at most six decimals keeps the hashed text the
                // same across machine cultures.
                foreach (var f in parts[s]) sb.Append(f[0].ToString("0.######", iv)).Append('-').Append(f[1].ToString("0.######", iv)).Append(' ');
            }
            // A word that is empty because the drawn sides match the base block still needs the
            // "L" prefix so the "P" hash has something to attach to; the corner mask is then 0,
            // since only an all-false corner mask gives an empty word.
            if (w.Length == 0)
            {
                int ge = 0;
                for (int s = 0; s < 4; s++) if (e[s]) ge |= 1 << s;
                w = "L" + ge.ToString("x") + "0";
            }
            return w + "P" + CarParkBayBlock.ShortHash(sb.ToString());
        }

        /// <summary>Corner runs of the drawn sides, plus one open piece per partial range of a side that is not drawn whole.</summary>
        public static List<KeyValuePair<List<LayPt>, bool>> Chains(IList<LayPt> abcd, bool[] e, bool[] v, List<double[]>[] parts)
        {
            var res = Chains(abcd, e, v);
            if (parts == null) return res;
            for (int s = 0; s < 4; s++)
            {
                // A side drawn whole is already in the corner runs; its partial ranges are not
                // added again.
                if (parts[s] == null || e[s]) continue;
                var a = abcd[s]; var d = abcd[(s + 1) % 4] - abcd[s];
                foreach (var f in parts[s])
                    res.Add(new KeyValuePair<List<LayPt>, bool>(new List<LayPt> { a + d * f[0], a + d * f[1] }, false));
            }
            return res;
        }

        /// <summary>Corner runs of the drawn sides only. With all four sides drawn and no corner flag counting, the outline is
        /// returned closed; otherwise each run is open and stops at an undrawn side or a flagged corner.</summary>
        public static List<KeyValuePair<List<LayPt>, bool>> Chains(IList<LayPt> abcd, bool[] e, bool[] v)
        {
            var res = new List<KeyValuePair<List<LayPt>, bool>>();
            var eff = Effective(e, v);
            if (e.All(x => x) && !eff.Any(x => x)) { res.Add(new KeyValuePair<List<LayPt>, bool>(new List<LayPt>(abcd), true)); return res; }
            var done = new bool[4];
            for (int s = 0; s < 4; s++)
            {
                if (!e[s] || done[s]) continue;
                // Skips a side whose start corner is joined to a drawn previous side, because that
                // run already covers it; if all four sides are drawn and every corner joins, the
                // closed case above has handled it.
                if (e[(s + 3) % 4] && !eff[s]) continue;   // continues a run that starts at the previous side
                var run = new List<LayPt> { abcd[s] };
                int at = s;
                while (true)
                {
                    done[at] = true; run.Add(abcd[(at + 1) % 4]);
                    int nx = (at + 1) % 4;
                    // A run stops at an undrawn side, at a side already used, or at a counting
                    // corner, which splits the line there.
                    if (!e[nx] || done[nx] || eff[nx]) break;
                    at = nx;
                }
                res.Add(new KeyValuePair<List<LayPt>, bool>(run, false));
            }
            return res;
        }

        /// <summary>World corners of the island outlines that have a positive value at that corner and coincide with a bay corner.</summary>
        public static List<LayPt> FilletedBayCorners(CarParkLayout L, double filletMm)
        {
            var corners = new List<LayPt>();
            if (L == null) return corners;
            var bays = L.Pieces.Where(x => CarParkTypes.IsBay(x.Role) && x.Q != null && x.Q.Count >= 4).Select(x => x.Q).ToList();
            var others = CarParkPreview.Others(L.Pieces);
            Func<LayPt, bool> inSite = CarParkPreview.InSite(L);
            foreach (var isl in L.Pieces.Where(x => CarParkTypes.IsIsland(x.Role) && x.Q != null && x.Q.Count >= 3))
            {
                if (!CarParkPreview.Island(isl.Q, bays, filletMm, inSite, others,
                        out var baked, out var deg)) continue;
                var wbaked = CarParkIslandBlock.World(baked.Pts, baked.Origin, baked.Rot);
                CarParkGeom.Box(wbaked, out double x0, out double y0, out double x1, out double y1);
                // Only bays whose boxes meet the island's box within 1 mm are tested, and their
                // corners are flattened into one list.
                var candBays = bays.Where(b => CarParkGeom.BoxesMeet(b, wbaked, 1)).SelectMany(b => b).ToList();
                // Only corners that have both a world point and a deg entry are checked.
                for (int i = 0; i < wbaked.Count && i < deg.Length; i++)
                    if (deg[i] > 0 && candBays.Any(fc => CarParkGeom.Dist(fc, wbaked[i]) <= Exact))
                        corners.Add(wbaked[i]);
            }
            return corners;
        }

        /// <summary>Counts coincident and near-parallel line pairs and bay corners lying just off an island outline.</summary>
        public static CarParkLineCount Count(IList<CarParkLineBay> bays, IList<CarParkLinePlan> plans,
            IList<CarParkIslandBlock.Rounded> islands)
        {
            return Count(bays, plans, islands, null);
        }

        public static CarParkLineCount Count(IList<CarParkLineBay> bays, IList<CarParkLinePlan> plans,
            IList<CarParkIslandBlock.Rounded> islands, IList<LayPt> filleted)
        {
            var r = new CarParkLineCount();
            var h = new Hash(); IslandSegs(islands, h);
            int nIsl = h.Segs.Count;

            // Drawn bay lines, each owned by its bay so a bay's own lines never pair with each other.
            for (int bi = 0; bi < bays.Count; bi++)
            {
                var q = bays[bi].Q; if (q == null || q.Count < 4) continue;
                for (int s = 0; s < 4; s++)
                {
                    if (plans != null ? plans[bi].Drawn[s] : (bays[bi].Base ?? BaseOf(false, false))[s])
                        h.Add(new Seg { A = q[s], B = q[(s + 1) % 4], Owner = bi });
                    else if (plans != null && plans[bi].Parts[s] != null)
                        foreach (var f in plans[bi].Parts[s])
                            h.Add(new Seg { A = q[s] + (q[(s + 1) % 4] - q[s]) * f[0], B = q[s] + (q[(s + 1) % 4] - q[s]) * f[1], Owner = bi });
                }
            }
            // Sine of 0.5 degrees: lines whose directions differ by more than half a degree are
            // not treated as parallel.
            double sin = Math.Sin(0.5 * Math.PI / 180.0);
            // Island segments come first in h, so k starts past them; island pairs are found only
            // from the bay line's side.
            for (int k = nIsl; k < h.Segs.Count; k++)      // each pair once
            {
                // Two nearly parallel lines pair up only when their common range is at least 300 mm long.
                var m = h.Segs[k];
                var md = m.B - m.A; double ml = md.Length;
                if (ml < 1) continue;
                md *= 1 / ml;
                foreach (int x in h.Near(m.A, m.B, Near))
                {
                    if (x == k) continue;
                    // Bay lines before k have already checked their pairing with k, so each bay
                    // pair is counted once.
                    if (x >= nIsl && x < k) continue;
                    var sg = h.Segs[x];
                    // Island sides have negative owners and so never match a bay's owner; the
                    // Island test keeps that explicit.
                    if (!sg.Island && sg.Owner == m.Owner) continue;

                    var nd = sg.B - sg.A; double nl = nd.Length;
                    if (nl < 1) continue;
                    nd *= 1 / nl;
                    if (Math.Abs(md.Cross(nd)) > sin) continue;
                    double t1 = (sg.A - m.A).Dot(md), t2 = (sg.B - m.A).Dot(md);
                    double lo = Math.Max(0.0, Math.Min(t1, t2)), hi = Math.Min(ml, Math.Max(t1, t2));
                    double common = hi - lo;
                    // Pairs sharing less than 300 mm of common range are ignored.
                    if (common < 300) continue;

                    // The offset of the common range's midpoint decides between coincident and near-parallel.
                    if (Math.Abs(t2 - t1) < 1e-9) continue;
                    // pt is the point on the other segment whose projection lies at the middle of
                    // the common range; its distance from m's line is the offset.
                    var pt = sg.A + (sg.B - sg.A) * (((lo + hi) / 2 - t1) / (t2 - t1));
                    double off = Math.Abs(md.Cross(pt - m.A));
                    // Coincident pairs add their common length to TwiceMm and are kept out of the
                    // near-parallel count.
                    if (off <= Exact) { r.TwicePairs++; r.TwiceMm += common; continue; }
                    if (off >= Near) continue;
                    r.NearParallel++;
                    r.NearMm.Add(off);
                    if (sg.Island) r.NearIsland++;
                }
            }

            // ---- Bay corners near, but not on, an island outline ----
            if (islands != null)
            {
                // Islands are sampled into fine polylines so that bulged (arc) sides are measured
                // too, unlike the straight-only IslandSegs.
                var baked = islands.Select(isl => isl == null ? null : CarParkIslandBlock.SampleFine(isl, 0.05)).ToList();
                var bb = baked.Select(f =>
                {
                    if (f == null || f.Count < 2) return null;
                    CarParkGeom.Box(f, out double ax, out double ay, out double bx, out double by);
                    return new[] { ax, ay, bx, by };
                }).ToList();
                foreach (var bay in bays)
                {
                    if (bay.Q == null || bay.Q.Count < 4) continue;
                    // Bay corners within Exact of a filleted corner are left out, so a filleted
                    // corner is not reported as lying just off the outline.
                    foreach (var p in bay.Q.Where(v => filleted == null || !filleted.Any(fc => CarParkGeom.Dist(fc, v) <= Exact)))
                        for (int i = 0; i < baked.Count; i++)
                        {
                            var b = bb[i]; if (b == null) continue;
                            // Box rejection padded by Near: a corner further than Near from an
                            // island's box cannot be within Near of its outline.
                            if (p.X < b[0] - Near || p.X > b[2] + Near || p.Y < b[1] - Near || p.Y > b[3] + Near) continue;
                            var f = baked[i];
                            double best = double.MaxValue;
                            for (int a = 0; a < f.Count; a++)
                                best = Math.Min(best, CarParkGeom.SegDist(p, f[a], f[(a + 1) % f.Count]));
                            // Counted only when the corner is off the outline by more than Exact
                            // (0.1 mm) but less than Near (200 mm); a corner lying on the outline
                            // is not a fault here.
                            if (best > Exact && best < Near) { r.CornerOff++; r.CornerMm.Add(best); }
                        }
                }
            }
            return r;
        }

        /// <summary>Collects a layout's bays with their default drawn sides and its island outlines.</summary>
        public static void OfLayout(CarParkLayout L, double filletMm,
            out List<CarParkLineBay> bays, out List<CarParkIslandBlock.Rounded> islands)
        {
            bays = new List<CarParkLineBay>(); islands = new List<CarParkIslandBlock.Rounded>();
            if (L == null) return;
            var ctypes = CarParkTypes.Seeds();
            var bayPieces = L.Pieces.Where(x => CarParkTypes.IsBay(x.Role) && x.Q != null && x.Q.Count >= 4).ToList();
            var bay4 = bayPieces.Select(x => x.Q).ToList();
            foreach (var pc in bayPieces)
            {
                // The bay type decides its base block: all four sides when the type draws closed
                // lines, otherwise three with the open side chosen by OpenBack; an unresolved type
                // gets three sides with side 0 left out.
                var ct = CarParkTypes.Resolve(ctypes, null, pc.Role, L.IslandKind);
                bays.Add(new CarParkLineBay
                {
                    Id = pc.Id ?? "", Q = pc.Q,
                    Base = BaseOf(ct != null && ct.LineClosed, CarParkBayBlock.OpenBack(ct))
                });
            }
            var others = CarParkPreview.Others(L.Pieces); Func<LayPt, bool> inSite = CarParkPreview.InSite(L);
            foreach (var pc in L.Pieces.Where(x => CarParkTypes.IsIsland(x.Role) && x.Q != null && x.Q.Count >= 3))
            {
                var isl = CarParkPreview.IslandOutline(pc.Q, bay4, filletMm, inSite, others);
                if (isl != null) islands.Add(isl);
            }
        }

        // ---- spatial hash over segments -------------------------------------------------------------------
        private const double C = 6000;
        /// <summary>
        /// Packs two cell coordinates into one key: x fills the high 32 bits and y's low 32 bits
        /// the rest, so cells whose indices agree in their low 32 bits share a key, and Near
        /// callers always recheck the actual distance.
        /// </summary>
        private static long K(long x, long y) => (x << 32) ^ (y & 0xFFFFFFFFL);

        private sealed class Hash
        {
            private readonly Dictionary<long, List<int>> _c = new Dictionary<long, List<int>>();
            public readonly List<Seg> Segs = new List<Seg>();

            public void Add(Seg s)
            {
                int idx = Segs.Count; Segs.Add(s);
                foreach (long cell in Cells(s.A, s.B, 0))
                {
                    if (!_c.TryGetValue(cell, out var l)) _c[cell] = l = new List<int>();
                    l.Add(idx);
                }
            }

            private static IEnumerable<long> Cells(LayPt a, LayPt b, double pad)
            {
                // Cells are 6000 mm squares; a zero-length segment (a == b) still maps to the one
                // cell holding that point, which is how the corner queries use it.
                long x0 = (long)Math.Floor((Math.Min(a.X, b.X) - pad) / C), x1 = (long)Math.Floor((Math.Max(a.X, b.X) + pad) / C);
                long y0 = (long)Math.Floor((Math.Min(a.Y, b.Y) - pad) / C), y1 = (long)Math.Floor((Math.Max(a.Y, b.Y) + pad) / C);
                // A segment spanning more than 2500 cells is indexed and queried only in its first
                // 50 by 50 cells from the low corner; Add and Near clip the same way, so a long
                // segment is found only near that corner.
                if ((x1 - x0 + 1) * (y1 - y0 + 1) > 2500) { x1 = Math.Min(x1, x0 + 49); y1 = Math.Min(y1, y0 + 49); }
                for (long x = x0; x <= x1; x++)
                    for (long y = y0; y <= y1; y++) yield return K(x, y);
            }

            public IEnumerable<int> Near(LayPt a, LayPt b, double pad)
            {
                // A segment listed in several cells would otherwise be yielded once per cell;
                // indices come back in the order first met, with no further ordering.
                var seen = new HashSet<int>();
                foreach (long cell in Cells(a, b, pad))
                    if (_c.TryGetValue(cell, out var l))
                        foreach (int i in l) if (seen.Add(i)) yield return i;
            }
        }
    }
}
