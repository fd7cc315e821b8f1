/*
 * Builds the border plan of a scene: it shapes the loops around each border's selected areas and
 * the holes inside them, finds every strip those loops share with other areas, and decides per
 * strip whether the ring runs on, stops, or gives way to a straight band. Geo is the hub: Loops,
 * Isles and the two seam finders feed it, Conn settles each seam's choice, BorderEngine and
 * NarrowFill lay the ring, and StripBand lays the bands. The result is kept in sc.Cache per
 * border, so RegionCore, Region, WidthSteps and StopPieces read the same geometry. Sit and Tidy
 * change the scene's areas in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    // The border's sit / its rings and segments / the corners / who owns the band over it / the
    // ordinary, stopped and cut bands, and what a whole border looks like. Side by side, so the
    // strip between two neighbours is the same strip from both, and a hole, a corner or another
    // border cut it before the band is let in.

    public static class BorderPlan
    {
        /// <summary>
        /// Grows each area outward by its border's offset when the band does not sit fully inside,
        /// then swaps in the new area list. It returns early unless some border has a spec and sits
        /// other than Inside. An area takes the offset of the first border listing it; areas with
        /// no border, or a border with no spec, pass through unchanged.
        /// </summary>
        public static PlanScene Sit(PlanScene sc)
        {
            if (sc == null || !sc.Borders.Any(b => b.Sits != BandSits.Inside && b.Spec != null)) return sc;
            var ar = sc.Areas; var n = new List<PlanArea>(ar.Count);
            foreach (var a in ar)
            {
                // Each area is grown against the original list ar, not the growing list n, so the
                // order of areas does not change what each one grows against.
                var bd = sc.Borders.FirstOrDefault(x => x.Areas.Contains(a.Id));
                double o = bd == null || bd.Spec == null ? 0 : BandSit.Offset(bd.Sits, bd.Spec.Width);
                n.Add(o > 0 ? BandSit.Grow(a, o, ar) : a);
            }
            sc.Areas = n; sc.Changed(); return sc;
        }

        /// <summary>
        /// Cleans each area's outer loop and holes in place, using LoopClean with a 0.5 tolerance,
        /// and keeps the arc lists in step. An outer loop that cleans down to fewer than 3 points
        /// is left as it was; a hole that does so is removed with its arcs. sc.Changed is called
        /// only if some loop was not already clean.
        /// </summary>
        public static void Tidy(PlanScene sc)
        {
            if (sc == null || sc.Areas == null) return;
            bool did = false;
            foreach (var ar in sc.Areas)
            {
                if (ar == null || ar.Outer == null) continue;
                if (!LoopClean.IsClean(ar.Outer, 0.5))
                {
                    var ao = LoopClean.Clean(ar.Outer, ar.Arcs, out List<int[]> ka, 0.5);
                    if (ao.Count >= 3) { ar.Outer = ao; ar.Arcs = ka; did = true; }
                }
                // Holes are walked from last to first so that RemoveAt does not shift the holes
                // not yet visited.
                for (int h = ar.Holes.Count - 1; h >= 0; h--)
                {
                    if (LoopClean.IsClean(ar.Holes[h], 0.5)) continue;
                    // HoleArcs may be shorter than Holes; a hole with no arc entry is cleaned with
                    // null arcs and no arc list is written back for it.
                    var hk = h < ar.HoleArcs.Count ? ar.HoleArcs[h] : null;
                    var ho = LoopClean.Clean(ar.Holes[h], hk, out List<int[]> hak, 0.5);
                    // did is set as soon as a hole fails the clean test, even if the cleaned hole
                    // is then kept.
                    did = true;
                    if (ho.Count >= 3) { ar.Holes[h] = ho; if (h < ar.HoleArcs.Count) ar.HoleArcs[h] = hak; }
                    else { ar.Holes.RemoveAt(h); if (h < ar.HoleArcs.Count) ar.HoleArcs.RemoveAt(h); }
                }
            }
            if (did) sc.Changed();
        }

        /// <summary>
        /// Builds the message stored in PlanGeo.Why when a loop cannot be bordered, and records the
        /// exception with Fault.Note when there is one. Callers with no exception, such as the
        /// non-finite piece checks, pass null so that only the message is returned.
        /// </summary>
        static string Unbordered(Exception ex)
        {
            if (ex != null) Fault.Note("BorderPlan.Geo — a loop's band could not be worked out; its outline is kept as the field", ex);
            return "part of the outline could not be bordered (a point repeated or an edge too short to have a direction): its band is left out, check the outline";
        }

        /// <summary>
        /// A box test: each axis must differ by less than 1. Near, below, measures the straight
        /// distance instead, so a point 0.9 off on both axes passes Same but fails Near (length
        /// about 1.27).
        /// </summary>
        static bool Same(LayPt p, LayPt q) { return Math.Abs(p.X - q.X) < 1 && Math.Abs(p.Y - q.Y) < 1; }
        static bool Near(LayPt p, LayPt q) { return (p - q).Length < 1; }      // a join is a point, any point within a millimetre counts
        static double Cross(LayPt a, LayPt b) { return a.X * b.Y - a.Y * b.X; }
        /// <summary>
        /// Truncates toward zero before formatting, so 1009.7 gives "1009" and -3.5 gives "-3";
        /// callers round first.
        /// </summary>
        static string Num(double v) { return ((long)v).ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// An order-free pair key: ("B","A") and ("A","B") both give "A|B", so both sides of a pair
        /// build the same key.
        /// </summary>
        static string Sorted(string a, string b) { return string.CompareOrdinal(a, b) > 0 ? b + "|" + a : a + "|" + b; }

        /// <summary>
        /// Traces the outer boundary of the union of the selected areas as closed loops of points.
        /// Every outer edge is keyed "id:index"; an edge whose reversed twin also appears belongs
        /// to two selected areas and drops out. The remaining edges are chained end to start, split
        /// at the corners of outside areas, and runs in one straight line are merged. Each point's
        /// key list names every original edge the segment starting at it came from.
        /// </summary>
        public static List<PlanLoop> Loops(PlanScene sc, IList<string> ids)
        {
            Tidy(sc);
            var all = new List<Ed>();
            foreach (var id in ids)
            {
                var outer = sc.Area(id).Outer; int cnt = outer.Count;
                // Loops with negative signed area have their edges reversed, so that all loops run
                // one way and a shared edge appears once in each direction.
                bool cw = LayMath.Area(outer) < 0;
                for (int i = 0; i < cnt; i++)
                {
                    LayPt p = outer[i], q = outer[(i + 1) % cnt];
                    all.Add(cw ? new Ed(q, p, id + ":" + i) : new Ed(p, q, id + ":" + i));
                }
            }
            // Ed is a class with no equality override, so f != e compares references. An edge is
            // never matched with itself, but two areas with the same edge in the same direction
            // would both stay open.
            var open = all.FindAll(e => !all.Exists(f => f != e && Same(e.A, f.B) && Same(e.B, f.A)));
            var foreign = new List<LayPt>();
            foreach (var ar in sc.Areas) if (!ids.Contains(ar.Id)) foreign.AddRange(ar.Outer);
            // foreign lists the corner points of every area outside the selection; the loop is cut
            // at each one and never merged across one, so a point where a neighbour starts or ends
            // stays a vertex.
            Func<LayPt, bool> isForeign = p => foreign.Exists(fp => Same(fp, p));
            var used = new HashSet<Ed>(); var loops = new List<PlanLoop>();
            foreach (var s in open)
            {
                if (used.Contains(s)) continue;
                var chain = new List<Ed>(); var v = s; int guard = 0;
                // Follows the chain until no unused open edge starts at the current end. guard
                // caps a chain at 999 edges, so a broken outline cannot loop forever.
                while (v != null && !used.Contains(v) && guard++ < 999)
                {
                    used.Add(v); chain.Add(v);
                    var cur = v;
                    v = open.Find(f => !used.Contains(f) && Same(f.A, cur.B));
                }
                var split = new List<Ed>();
                foreach (var ed in chain)
                {
                    var dv = ed.B - ed.A; double len = dv.Length;
                    var u = new LayPt(dv.X / len, dv.Y / len);
                    var cuts = new List<double>();
                    foreach (var fp in foreign)
                    {
                        double t = (fp - ed.A).Dot(u);
                        // A foreign point cuts the edge only if it lies within 1 of the edge's
                        // line, more than 1 from both ends, and more than 1 from a cut already
                        // taken. Example: edge "A:3" of length 1000 with a foreign corner at t =
                        // 400 gives at = [0, 400, 1000] and two segments keyed "A:3/0" and
                        // "A:3/1".
                        if (Math.Abs((fp.X - ed.A.X) * u.Y - (fp.Y - ed.A.Y) * u.X) < 1 && t > 1 && t < len - 1 && !cuts.Exists(x => Math.Abs(x - t) < 1)) cuts.Add(t);
                    }
                    cuts.Sort();
                    var at = new List<double> { 0 }; at.AddRange(cuts); at.Add(len);
                    for (int k = 0; k + 1 < at.Count; k++)
                        split.Add(new Ed(ed.A + u * at[k], ed.A + u * at[k + 1], ed.Key + (cuts.Count > 0 ? "/" + k : "")));
                }
                var pts = new List<LayPt>(); var keys = new List<List<string>>();
                foreach (var ed in split)
                {
                    if (pts.Count > 0 && !isForeign(ed.A))
                    {
                        var d0 = BorderGeom.Unit(ed.A - pts[pts.Count - 1]); var d1 = BorderGeom.Unit(ed.B - ed.A);
                        // The segment continues the last point's direction (parallel, same way),
                        // so it is folded into that point's key list instead of adding a vertex.
                        if (Math.Abs(Cross(d0, d1)) < 1e-6 && d0.Dot(d1) > 0) { keys[keys.Count - 1].Add(ed.Key); continue; }
                    }
                    pts.Add(ed.A); keys.Add(new List<string> { ed.Key });
                }
                // Closes the wrap-around: if the last segment runs straight into the first, the
                // first point is dropped and its keys join the last point's list. A foreign first
                // point is kept.
                if (pts.Count > 2 && !isForeign(pts[0]))
                {
                    int cnt = pts.Count;
                    var d0 = BorderGeom.Unit(pts[0] - pts[cnt - 1]); var d1 = BorderGeom.Unit(pts[1] - pts[0]);
                    if (Math.Abs(Cross(d0, d1)) < 1e-6 && d0.Dot(d1) > 0)
                    {
                        keys[cnt - 1].AddRange(keys[0]);
                        pts.RemoveAt(0); keys.RemoveAt(0);
                    }
                }
                if (pts.Count > 2) loops.Add(new PlanLoop { Pts = pts, Keys = keys, Arc = keys.ConvertAll(k => ArcTag(sc, k)) });
            }
            return loops;
        }

        /// <summary>
        /// Returns "id#arc" when every key in ks names an outer edge of the same arc of the same
        /// area, and null otherwise. A key with no area part, a non-digit edge part such as
        /// "A:3/0", an unknown area, or an edge outside every arc gives null. An empty list also
        /// gives null.
        /// </summary>
        public static string ArcTag(PlanScene sc, IList<string> ks)
        {
            string tag = null;
            foreach (var k in ks)
            {
                int c = k.IndexOf(':');
                if (c <= 0) return null;
                string id = k.Substring(0, c), num = k.Substring(c + 1);
                if (num.Length == 0 || !num.All(char.IsDigit)) return null;
                int i = int.Parse(num, CultureInfo.InvariantCulture);
                var ar = sc.Area(id);
                int arc = ar == null ? -1 : FacetArcs.Of(ar.Outer, ar.Arcs).FindIndex(q => FacetArcs.In(q, i));
                if (arc < 0) return null;
                string t = id + "#" + arc;
                if (tag != null && tag != t) return null;
                tag = t;
            }
            return tag;
        }

        /// <summary>
        /// Finds the edges shared by each pair of selected areas: edge k of a matches edge l of b
        /// when it runs the same two points in the opposite direction. The key "ia:k|ib:l" is what
        /// b.Seams uses to look up a band placed on that strip, and the normal comes from a's edge
        /// k.
        /// </summary>
        public static List<PlanSeam> FloorSeams(PlanScene sc, IList<string> ids)
        {
            var res = new List<PlanSeam>();
            for (int i = 0; i < ids.Count; i++)
                for (int j = i + 1; j < ids.Count; j++)
                {
                    string ia = ids[i], ib = ids[j];
                    var pa = sc.Area(ia).Outer; var pb = sc.Area(ib).Outer;
                    var nm = BorderGeom.Normals(pa, false);
                    for (int k = 0; k < pa.Count; k++)
                    {
                        LayPt p = pa[k], q = pa[(k + 1) % pa.Count];
                        for (int l = 0; l < pb.Count; l++)
                        {
                            LayPt r = pb[l], s = pb[(l + 1) % pb.Count];
                            if (Same(p, s) && Same(q, r))
                                res.Add(new PlanSeam { Key = ia + ":" + k + "|" + ib + ":" + l, A = ia, B = ib, P0 = p, P1 = q, N = nm[k] });
                        }
                    }
                }
            return res;
        }

        /// <summary>
        /// Returns how much of segment cd lies along segment ab, measured on ab and clamped to it.
        /// Both c and d must lie within 1 of ab's line, else 0. Example: a = (0,0), b = (100,0), c
        /// = (150,0), d = (40,0) gives tc = 150 and td = 40, so the result is min(100,150) -
        /// max(0,40) = 60. A zero-length ab gives 0.
        /// </summary>
        public static double Overlap(LayPt a, LayPt b, LayPt c, LayPt d)
        {
            var ab = b - a; double len = ab.Length;
            if (len < 1e-6) return 0;
            var u = new LayPt(ab.X / len, ab.Y / len);
            Func<LayPt, double> off = p => Math.Abs((p.X - a.X) * u.Y - (p.Y - a.Y) * u.X);
            if (off(c) > 1 || off(d) > 1) return 0;
            double tc = (c - a).Dot(u), td = (d - a).Dot(u);
            return Math.Max(0, Math.Min(len, Math.Max(tc, td)) - Math.Max(0, Math.Min(tc, td)));
        }

        /// <summary>
        /// For each edge of each loop, finds the parts it shares with the outer ring or holes of
        /// every area outside the selection. Overlaps of 1 or less are ignored. Each seam holds the
        /// shared stretch P0–P1, the loop's normal, Full when the stretch covers the whole edge to
        /// within 1, and Encl when the neighbour ring is one of its holes.
        /// </summary>
        public static List<PlanSeam> NbrSeams(PlanScene sc, IList<string> ids, IList<PlanLoop> loops)
        {
            var res = new List<PlanSeam>();
            for (int li = 0; li < loops.Count; li++)
            {
                var lp = loops[li];
                var nm = BorderGeom.Normals(lp.Pts, false);
                for (int e = 0; e < lp.Pts.Count; e++)
                {
                    LayPt p0 = lp.Pts[e], p1 = lp.Pts[(e + 1) % lp.Pts.Count];
                    var u = BorderGeom.Unit(p1 - p0); double len = (p1 - p0).Length;
                    foreach (var nb in sc.Areas)
                    {
                        if (ids.Contains(nb.Id)) continue;
                        var rings = new List<List<LayPt>> { nb.Outer }; rings.AddRange(nb.Holes);
                        for (int ri = 0; ri < rings.Count; ri++)
                        {
                            var rg = rings[ri];
                            for (int k = 0; k < rg.Count; k++)
                            {
                                LayPt q = rg[k], r = rg[(k + 1) % rg.Count];
                                if (Overlap(p0, p1, q, r) <= 1) continue;
                                double tq = (q - p0).Dot(u), tr = (r - p0).Dot(u);
                                double t0 = Math.Max(0, Math.Min(tq, tr)), t1 = Math.Min(len, Math.Max(tq, tr));
                                // A merged edge may cover several original edges from different
                                // areas. A starts as the area of the first key, then becomes the
                                // area of any key whose own original edge overlaps this neighbour
                                // edge; the last such key wins.
                                string own = AreaOfKey(lp.Keys[e][0]);
                                foreach (var key in lp.Keys[e])
                                {
                                    string aid = AreaOfKey(key); int ei = EdgeOfKey(key);
                                    var ao = sc.Area(aid).Outer;
                                    if (ei >= 0 && Overlap(ao[ei], ao[(ei + 1) % ao.Count], q, r) > 1) own = aid;
                                }
                                res.Add(new PlanSeam { Key = string.Join("+", lp.Keys[e]) + ">" + nb.Id, Loop = li, Edge = e, A = own, B = nb.Id, P0 = p0 + u * t0, P1 = p0 + u * t1, N = nm[e], Full = t1 - t0 >= len - 1, Encl = ri > 0, Tag = lp.Arc != null && e < lp.Arc.Count ? lp.Arc[e] : null });
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Turns each hole of each selected area into an island outline, split at foreign corners
        /// as Loops does, but with no merging. Keys are "id:h:e", with "/k" added for split edges.
        /// A split edge carries no arc tag, so only whole edges inside an arc keep "id:h#arc".
        /// HolePts keeps the hole's own points.
        /// </summary>
        public static List<PlanIsle> Isles(PlanScene sc, IList<string> ids)
        {
            Tidy(sc);
            var res = new List<PlanIsle>(); var foreign = new List<LayPt>();
            foreach (var ar in sc.Areas) if (!ids.Contains(ar.Id)) foreign.AddRange(ar.Outer);
            foreach (var id in ids)
            {
                var area = sc.Area(id);
                for (int h = 0; h < area.Holes.Count; h++)
                {
                    var hole = area.Holes[h]; string key = id + ":" + h;
                    var arcs = FacetArcs.Of(hole, h < area.HoleArcs.Count && area.HoleArcs[h] != null ? area.HoleArcs[h] : new List<int[]>());
                    var isle = new PlanIsle { Key = key, Area = id, Hole = h, Pts = new List<LayPt>(), Keys = new List<List<string>>(), Arc = new List<string>(), HolePts = hole };
                    for (int e = 0; e < hole.Count; e++)
                    {
                        var p = hole[e]; var dv = hole[(e + 1) % hole.Count] - p; double len = dv.Length;
                        var u = new LayPt(dv.X / len, dv.Y / len);
                        var cuts = new List<double>();
                        foreach (var fp in foreign)
                        {
                            double t = (fp - p).Dot(u);
                            if (Math.Abs((fp.X - p.X) * u.Y - (fp.Y - p.Y) * u.X) < 1 && t > 1 && t < len - 1 && !cuts.Exists(x => Math.Abs(x - t) < 1)) cuts.Add(t);
                        }
                        cuts.Sort();
                        var at = new List<double> { 0 }; at.AddRange(cuts); at.Add(len);
                        int arc = arcs.FindIndex(q => FacetArcs.In(q, e));
                        for (int k = 0; k + 1 < at.Count; k++)
                        {
                            isle.Pts.Add(p + u * at[k]);
                            isle.Keys.Add(new List<string> { key + ":" + e + (cuts.Count > 0 ? "/" + k : "") });
                            isle.Arc.Add(cuts.Count == 0 && arc >= 0 ? key + "#" + arc : null);
                        }
                    }
                    res.Add(isle);
                }
            }
            return res;
        }

        /// <summary>
        /// Finds where island edges meet the outer rings of areas outside the selection, as
        /// NbrSeams does for loops; neighbour holes are not checked. Normals are taken with the
        /// flag set to true, A is always the island's own area, and Encl is always true, so bands
        /// there are laid sided.
        /// </summary>
        public static List<PlanSeam> IsleSeams(PlanScene sc, IList<string> ids, IList<PlanIsle> isles)
        {
            var res = new List<PlanSeam>();
            for (int ii = 0; ii < isles.Count; ii++)
            {
                var isle = isles[ii];
                var nm = BorderGeom.Normals(isle.Pts, true);
                for (int e = 0; e < isle.Pts.Count; e++)
                {
                    LayPt p0 = isle.Pts[e], p1 = isle.Pts[(e + 1) % isle.Pts.Count];
                    var u = BorderGeom.Unit(p1 - p0); double len = (p1 - p0).Length;
                    foreach (var nb in sc.Areas)
                    {
                        if (ids.Contains(nb.Id)) continue;
                        for (int k = 0; k < nb.Outer.Count; k++)
                        {
                            LayPt q = nb.Outer[k], r = nb.Outer[(k + 1) % nb.Outer.Count];
                            if (Overlap(p0, p1, q, r) <= 1) continue;
                            double tq = (q - p0).Dot(u), tr = (r - p0).Dot(u);
                            double t0 = Math.Max(0, Math.Min(tq, tr)), t1 = Math.Min(len, Math.Max(tq, tr));
                            res.Add(new PlanSeam { Key = string.Join("+", isle.Keys[e]) + ">" + nb.Id, Isle = ii, Edge = e, A = isle.Area, B = nb.Id, P0 = p0 + u * t0, P1 = p0 + u * t1, N = nm[e], Full = t1 - t0 >= len - 1, Encl = true, Tag = isle.Arc[e] });
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the indexes of every seam of g.NbrSeams that shares x's loop, island, neighbour
        /// and arc tag, that is all pieces of one arc against one neighbour. An untagged seam, or
        /// an index out of range, gives just the list {x}.
        /// </summary>
        public static List<int> SeamGroup(PlanGeo g, int x)
        {
            var s = x >= 0 && x < g.NbrSeams.Count ? g.NbrSeams[x] : null;
            if (s == null || s.Tag == null) return new List<int> { x };
            var grp = new List<int>();
            for (int i = 0; i < g.NbrSeams.Count; i++)
            {
                var o = g.NbrSeams[i];
                if (o.Loop == s.Loop && o.Isle == s.Isle && o.B == s.B && o.Tag == s.Tag) grp.Add(i);
            }
            return grp;
        }

        public static double GroupLen(PlanGeo g, IList<int> grp)
        {
            return grp.Sum(i => (g.NbrSeams[i].P1 - g.NbrSeams[i].P0).Length);
        }

        /// <summary>
        /// Returns the text before the first colon, or the whole key if there is none; "A:3/1"
        /// gives "A".
        /// </summary>
        public static string AreaOfKey(string key)
        {
            int c = key.IndexOf(':');
            return c >= 0 ? key.Substring(0, c) : key;
        }

        /// <summary>
        /// Reads the digits right after the first colon: "A:12/0" gives 12, while "A:" and "A" give
        /// -1. For island keys "id:h:e" this gives h, not the edge.
        /// </summary>
        public static int EdgeOfKey(string key)
        {
            int c = key.IndexOf(':');
            if (c < 0) return -1;
            int i = c + 1, v = 0; bool any = false;
            while (i < key.Length && char.IsDigit(key[i])) { v = v * 10 + (key[i] - '0'); i++; any = true; }
            return any ? v : -1;
        }

        /// <summary>
        /// The scene-wide key both borders use for one shared strip: the sorted area pair plus the
        /// midpoint snapped to a 10-unit grid. Example: P0.X = 1003 and P1.X = 1011 give 2014 / 20
        /// = 100.7, which rounds to 101 and becomes "1010". Both sides' midpoints must round to the
        /// same cell to share a choice.
        /// </summary>
        public static string PairKey(PlanSeam ns)
        {
            return Sorted(ns.A, ns.B) + "@" + Num(BorderGeom.JsRound((ns.P0.X + ns.P1.X) / 20.0) * 10.0) + "," + Num(BorderGeom.JsRound((ns.P0.Y + ns.P1.Y) / 20.0) * 10.0);
        }

        /// <summary>
        /// Two specs count as the same band only if neither is null, the units match, the widths
        /// agree to within 1e-9, and the effective lay is equal.
        /// </summary>
        public static bool SameBand(BorderSpec a, BorderSpec b)
        {
            return a != null && b != null && BorderUnit.Same(a.Unit, b.Unit) && Math.Abs(a.Width - b.Width) < 1e-9 && a.EffLay == b.EffLay;
        }

        /// <summary>
        /// Settles how seam ns joins the neighbour. If no other border owns B without A, the seam
        /// is Free and its choice comes from this border's Nbr map (default "a"). Otherwise the
        /// choice is read from sc.Pairs under PairKey, so both borders see one value; the default
        /// is "c" for matching bands and "bb" otherwise.
        /// </summary>
        public static PlanConn Conn(PlanScene sc, PlanSeam ns, PlanBorder b)
        {
            var other = sc.Borders.Find(o => o.Areas.Contains(ns.B) && !o.Areas.Contains(ns.A));
            string ch;
            if (other == null)
                return new PlanConn { Kind = ConnKind.Free, Choice = b.Nbr.TryGetValue(ns.Key, out ch) && !string.IsNullOrEmpty(ch) ? ch : "a", Default = "a" };
            bool same = SameBand(other.Spec, b.Spec);
            string def = same ? "c" : "bb";
            if (!sc.Pairs.TryGetValue(PairKey(ns), out ch) || string.IsNullOrEmpty(ch)) ch = def;
            // A centred "c" band or an "in:" choice needs the whole edge, so a partial seam falls
            // back to "bb".
            if (!ns.Full && (ch == "c" || ch.StartsWith("in:", StringComparison.Ordinal))) ch = "bb";
            return new PlanConn { Kind = same ? ConnKind.Same : ConnKind.Different, Other = other, Choice = ch, Default = def };
        }

        /// <summary>
        /// Lays a straight band of width w along p0→p1. pos "a" runs 0..w along n, "b" runs -w..0,
        /// and any other value is centred (-w/2..w/2). When sided, the band is split at the line,
        /// so w = 120 centred gives slabs -60..0 and 0..60, while "b" gives only -120..0. Each part
        /// is clipped against each region; pieces with 2 or fewer points or area of 1 or less are
        /// dropped. Null is returned when nothing is left.
        /// </summary>
        public static PlanBand StripBand(LayPt p0, LayPt p1, LayPt n, double w, string pos, IList<KeyValuePair<string, IList<LayPt>>> regs, double pitch, BorderMakeUp rule, bool sided = false, IList<IList<IList<LayPt>>> holes = null)
        {
            var dir = BorderGeom.Unit(p1 - p0);
            double off = pos == "a" ? 0 : pos == "b" ? -w : -w / 2;
            var start = p0 + n * off;
            var quad = new List<LayPt> { start, p1 + n * off, p1 + n * (off + w), start + n * w };
            Func<double, double, List<LayPt>> slab = (s0, s1) => new List<LayPt> { p0 + n * s0, p1 + n * s0, p1 + n * s1, p0 + n * s1 };
            var parts = new List<List<LayPt>>();
            if (!sided) parts.Add(quad);
            else
            {
                if (off < 0) parts.Add(slab(off, Math.Min(0, off + w)));
                if (off + w > 0) parts.Add(slab(Math.Max(0, off), off + w));
            }
            var cuts = new List<KeyValuePair<string, List<LayPt>>>();
            for (int j = 0; j < regs.Count; j++)
            {
                var rg = regs[j];
                if (rg.Value == null) continue;
                foreach (var part in parts)
                {
                    var cl = LayMath.ClipConvex(rg.Value, part);
                    if (cl.Count <= 2 || Math.Abs(LayMath.Area(cl)) <= 1) continue;
                    if (sided && holes != null && j < holes.Count && holes[j] != null)
                    {
                        var cen = new LayPt(cl.Average(v => v.X), cl.Average(v => v.Y));
                        // In sided mode a clipped piece whose centroid falls inside one of that
                        // region's holes is dropped, so the band does not spill into the
                        // neighbour's island.
                        if (holes[j].Any(hh => LayMath.Inside(hh, cen))) continue;
                    }
                    cuts.Add(new KeyValuePair<string, List<LayPt>>(rg.Key, cl));
                }
            }
            if (cuts.Count == 0) return null;
            // Pieces are laid over the convex hull of every clipped piece, from the start corner
            // along dir, while Cuts keeps the per-region pieces that Region later punches out of
            // each field.
            var hull = BorderGeom.Hull(cuts.SelectMany(x => x.Value));
            return new PlanBand { Pieces = BorderLeg.Lay(start, dir, n, w, hull, pitch, rule, 0), Cuts = cuts, Quad = hull, Len = (p1 - p0).Length };
        }

        /// <summary>
        /// Names a corner by the key lists of the edge before and after it; the same form is used
        /// for b.Swap, SwapAt and PlanCorner.Key, so a stored swap finds its corner again.
        /// </summary>
        public static string CornerKey(IEnumerable<string> before, IEnumerable<string> after)
        {
            return string.Join(",", before) + ">" + string.Join(",", after);
        }

        /// <summary>
        /// Returns the vertex indexes whose corner key is listed in swapped; vertex i joins edge
        /// (i-1+n)%n to edge i, so vertex 0 pairs with the last edge.
        /// </summary>
        static HashSet<int> SwapAt(int n, ICollection<string> swapped, Func<int, int, string> keyOf)
        {
            var at = new HashSet<int>();
            if (swapped == null || swapped.Count == 0) return at;
            for (int i = 0; i < n; i++) if (swapped.Contains(keyOf((i - 1 + n) % n, i))) at.Add(i);
            return at;
        }

        /// <summary>
        /// Matches the keys Geo builds for each loop or island edge ("li:k" and "Iii:k"); a seam
        /// moves its whole edge, even when it covers only part of it.
        /// </summary>
        static string MovedKey(PlanSeam ns)
        {
            return ns.Isle < 0 ? ns.Loop + ":" + ns.Edge : "I" + ns.Isle + ":" + ns.Edge;
        }

        /// <summary>
        /// Builds the plan of border b, once per scene cache entry. Steps run in order: seam
        /// choices decide which edges leave the ring; each loop and island is laid by BorderEngine;
        /// a single-area border is settled; then floor, neighbour and drawn bands are clipped to
        /// the field cores. The finished PlanGeo is stored in sc.Cache only at the end.
        /// </summary>
        public static PlanGeo Geo(PlanScene sc, PlanBorder b)
        {
            PlanGeo cached;
            if (sc.Cache.TryGetValue(b, out cached)) return cached;
            var ids = b.Areas; var spec = b.Spec;
            var loops = Loops(sc, ids); var isles = Isles(sc, ids);
            var seams = NbrSeams(sc, ids, loops); seams.AddRange(IsleSeams(sc, ids, isles));
            var conns = seams.ConvertAll(s => Conn(sc, s, b));
            var course = spec.Course; var makeUp = spec.EffMakeUp; var corner = spec.EffCorner;
            var courses = new List<BorderCourse>();
            // The same course is repeated Math.Max(1, Courses) times, so a spec with 0 courses
            // still gets one, and Depth is that count times the course depth.
            for (int c = 0; c < Math.Max(1, spec.Courses); c++) courses.Add(course);
            var g = new PlanGeo { Loops = loops, Isles = isles, Depth = course.D * Math.Max(1, spec.Courses), FloorSeams = FloorSeams(sc, ids), NbrSeams = seams, Conns = conns };

            var moved = new HashSet<string>(); var bands = new List<KeyValuePair<PlanSeam, string>>();
            for (int si = 0; si < seams.Count; si++)
            {
                var ns = seams[si]; var cn = conns[si]; string mk = MovedKey(ns);
                if (cn.Kind == ConnKind.Free)
                {
                    // Free seam: "off" drops the edge from the ring with no band, and any other
                    // non-"a" choice on a full edge drops it and lays a band at that position
                    // instead.
                    if (cn.Choice == "off") moved.Add(mk);
                    else if (cn.Choice != "a" && ns.Full) { moved.Add(mk); bands.Add(new KeyValuePair<PlanSeam, string>(ns, cn.Choice)); }
                }
                else if (cn.Choice != "bb")
                {
                    // Bands that differ: the edge leaves this ring only when the choice puts the
                    // band on B's side alone; no strip is laid here.
                    if (cn.Kind == ConnKind.Different) { if (cn.Choice == BandAt.Only(ns.B)) moved.Add(mk); }
                    else
                    {
                        moved.Add(mk);
                        // Bands that match: both sides drop the edge, but only the side whose area
                        // id sorts first lays the shared strip, so it is laid once. "c" stays
                        // centred, a band inside A becomes "a", and anything else becomes "b".
                        if (string.CompareOrdinal(ns.A, ns.B) <= 0)
                            bands.Add(new KeyValuePair<PlanSeam, string>(ns, cn.Choice == "c" ? "c" : cn.Choice == BandAt.In(ns.A) ? "a" : "b"));
                    }
                }
            }

            for (int li = 0; li < loops.Count; li++)
            {
                var lp = loops[li];
                var on = new List<bool>(lp.Keys.Count);
                for (int k = 0; k < lp.Keys.Count; k++)
                {
                    var ks = lp.Keys[k];
                    // An edge stays on the ring unless a seam moved it. With PickEdges, some key
                    // of the edge must be in On; without it, no key may be in Off.
                    on.Add(!moved.Contains(li + ":" + k) && (b.PickEdges ? ks.Exists(x => b.On.Contains(x)) : !ks.Exists(x => b.Off.Contains(x))));
                }
                var nm = BorderGeom.Normals(lp.Pts, false);
                for (int k = 0; k < on.Count; k++)
                    if (on[k]) g.Ring.Add(new PlanRingEdge { A = lp.Pts[k], B = lp.Pts[(k + 1) % lp.Pts.Count], N = nm[k], D = g.Depth });
                // A loop with no edge left on is kept whole as inner field and adds no pieces or
                // corners.
                if (!on.Contains(true)) { g.Inner.Add(lp.Pts); continue; }
                var keys = lp.Keys; int cnt = keys.Count;
                var swap = SwapAt(cnt, b.Swap, (p, q) => CornerKey(keys[p], keys[q]));
                BorderResult res; NarrowResult nr;
                try
                {
                    res = BorderEngine.Courses(lp.Pts, on, courses, makeUp, corner, false, lp.Arc, b.Spec?.CurveLay, swap);
                    nr = NarrowFill.Apply(lp.Pts, on, g.Depth, course, res.Pieces, res.Inner, lp.Arc);
                }
                catch (ArithmeticException ex) { g.Inner.Add(lp.Pts); g.Why = Unbordered(ex); continue; }
                foreach (var bc in res.Corners)
                    g.Corners.Add(new PlanCorner { Key = CornerKey(keys[(bc.Index - 1 + cnt) % cnt], keys[bc.Index]), At = bc.At, Swapped = swap.Contains(bc.Index) });
                g.Narrow += nr.Filled; g.NarrowArea += nr.FilledArea;
                // Pieces with a null or non-finite polygon and non-finite field outlines are
                // removed, and Why is set if any were found.
                if (res.Pieces.RemoveAll(pc => pc.Poly == null || !LoopClean.Finite(pc.Poly)) + nr.Field.RemoveAll(f => !LoopClean.Finite(f)) > 0) g.Why = Unbordered(null);
                foreach (var piece in res.Pieces) piece.Loop = li;
                g.Pieces.AddRange(res.Pieces); g.Inner.AddRange(nr.Field);
                g.Run += res.Run; g.Parts.Ring += res.Run;
                g.CurveOpen = Math.Max(g.CurveOpen, res.CurveOpen);
                g.CurvePastLimit |= res.CurvePastLimit;
                g.CurveTaperOpen = Math.Max(g.CurveTaperOpen, res.CurveTaperOpen);
            }

            for (int ii = 0; ii < isles.Count; ii++)
            {
                var isle = isles[ii]; bool keep;
                // An island set to false in b.Islands is skipped, and so is one with every edge
                // off; either way no box is made, so RegionCore keeps the raw hole.
                if (b.Islands.TryGetValue(isle.Key, out keep) && !keep) continue;
                var on = new List<bool>(isle.Keys.Count);
                for (int k = 0; k < isle.Keys.Count; k++)
                    on.Add(!moved.Contains("I" + ii + ":" + k) && !isle.Keys[k].Exists(x => b.IsleOff.Contains(x)));
                if (!on.Contains(true)) continue;
                int cnt = isle.Keys.Count; var keys = isle.Keys;
                var swap = SwapAt(cnt, b.Swap, (p, q) => CornerKey(keys[p], keys[q]));
                bool curved = isle.Arc.Exists(t => t != null);
                BorderResult res;
                // Arc tags and CurveLay are passed only when some island edge is tagged, and the
                // curve figures below are merged only then.
                try { res = BorderEngine.Courses(isle.Pts, on, courses, makeUp, corner, true, curved ? isle.Arc : null, curved ? b.Spec?.CurveLay : null, swap); }
                catch (ArithmeticException ex) { g.Why = Unbordered(ex); continue; }
                res.Pieces.RemoveAll(pc => pc.Poly == null || !LoopClean.Finite(pc.Poly));
                // If the field-side outline around the island is not finite, the hole's own points
                // are used instead and Why is set.
                if (!LoopClean.Finite(res.Inner)) { g.Why = Unbordered(null); res.Inner = new List<LayPt>(isle.HolePts); }
                foreach (var bc in res.Corners)
                    g.Corners.Add(new PlanCorner { Key = CornerKey(keys[(bc.Index - 1 + cnt) % cnt], keys[bc.Index]), At = bc.At, Swapped = swap.Contains(bc.Index) });
                g.Pieces.AddRange(res.Pieces);
                g.Boxes.Add(new PlanBox { Area = isle.Area, Hole = isle.Hole, Outer = res.Inner, Island = isle.HolePts });
                g.Run += res.Run; g.Parts.Islands += res.Run;
                if (curved)
                {
                    g.CurveOpen = Math.Max(g.CurveOpen, res.CurveOpen);
                    g.CurvePastLimit |= res.CurvePastLimit;
                    g.CurveTaperOpen = Math.Max(g.CurveTaperOpen, res.CurveTaperOpen);
                }
            }

            // Only a single-area border is settled. This runs before the cores are built, because
            // RegionCore returns a stored settled field first, so cores[ids[0]] then uses it.
            if (ids.Count == 1)
            {
                var fld = BorderSettle.Apply(sc.Area(ids[0]), g, RegionCore(sc, ids[0], g), course);
                if (fld != null) g.Fields[ids[0]] = fld;
            }
            var cores = new Dictionary<string, BorderField>();
            foreach (var id in ids) cores[id] = RegionCore(sc, id, g);
            // Adds a band's pieces, hull and per-region cuts to g; part 1 counts its length as
            // seam bands, and any other part as drawn bands.
            Action<PlanBand, int> add = (band, part) =>
            {
                if (band == null) return;
                g.Pieces.AddRange(band.Pieces); g.Quads.Add(band.Quad);
                foreach (var cu in band.Cuts)
                {
                    List<List<LayPt>> list;
                    if (!g.Cuts.TryGetValue(cu.Key, out list)) g.Cuts[cu.Key] = list = new List<List<LayPt>>();
                    list.Add(cu.Value);
                }
                g.Run += band.Len;
                if (part == 1) g.Parts.Seams += band.Len; else g.Parts.Drawn += band.Len;
            };
            foreach (var fs in g.FloorSeams)
            {
                string pos;
                // A floor seam gets a band only when b.Seams gives it a position other than empty
                // or "none"; the band is clipped to the cores of both areas.
                if (b.Seams.TryGetValue(fs.Key, out pos) && !string.IsNullOrEmpty(pos) && pos != "none")
                    add(StripBand(fs.P0, fs.P1, fs.N, g.Depth, pos, Regs(cores[fs.A].Outer, fs.A, cores[fs.B].Outer, fs.B), course.P, makeUp), 1);
            }
            foreach (var bd in bands)
            {
                var ns = bd.Key; var nb = sc.Area(ns.B);
                // The neighbour side uses its raw outer and holes, not a core, and Encl decides
                // whether the band is split at the seam line.
                add(StripBand(ns.P0, ns.P1, ns.N, g.Depth, bd.Value, Regs(cores[ns.A].Outer, ns.A, nb.Outer, ns.B), course.P, makeUp, ns.Encl,
                    new List<IList<IList<LayPt>>> { cores[ns.A].Holes, nb.Holes.Cast<IList<LayPt>>().ToList() }), 1);
            }
            foreach (var line in b.Drawn)
                for (int k = 0; k + 1 < line.Count; k++)
                {
                    LayPt p = line[k], q = line[k + 1];
                    // Drawn segments shorter than 50 are skipped; the rest lay centred bands
                    // clipped to every selected area's core.
                    if ((q - p).Length < 50) continue;
                    var regs = new List<KeyValuePair<string, IList<LayPt>>>();
                    foreach (var id in ids) regs.Add(new KeyValuePair<string, IList<LayPt>>(id, cores[id].Outer));
                    add(StripBand(p, q, BorderGeom.Perp(BorderGeom.Unit(q - p)), g.Depth, "c", regs, course.P, makeUp), 2);
                }
            sc.Cache[b] = g;
            return g;
        }

        static List<KeyValuePair<string, IList<LayPt>>> Regs(IList<LayPt> a, string ida, IList<LayPt> b, string idb)
        {
            return new List<KeyValuePair<string, IList<LayPt>>> { new KeyValuePair<string, IList<LayPt>>(ida, a), new KeyValuePair<string, IList<LayPt>>(idb, b) };
        }

        /// <summary>
        /// Returns the field left inside area id once border g is laid. A settled field is copied
        /// (outer points copied, hole lists shared). With no border the raw outline and holes are
        /// used. Otherwise the largest inner outline clipped to the area wins, and each hole is
        /// replaced by its box when the island was bordered.
        /// </summary>
        public static BorderField RegionCore(PlanScene sc, string id, PlanGeo g)
        {
            var ar = sc.Area(id);
            var fld = new BorderField { Outer = ar.Outer };
            BorderField settled;
            if (g != null && g.Fields.TryGetValue(id, out settled))
            {
                var cp = new BorderField { Outer = new List<LayPt>(settled.Outer) };
                foreach (var sh in settled.Holes) cp.Holes.Add(sh);
                return cp;
            }
            if (g == null)
            {
                foreach (var ah in ar.Holes) fld.Holes.Add(ah);
                return fld;
            }
            List<LayPt> best = null; double most = 0;
            foreach (var inner in g.Inner)
            {
                var cl = BorderGeom.ClipTo(inner, ar.Outer);
                double area = cl.Count > 2 ? Math.Abs(LayMath.Area(cl)) : 0;
                if (area > most) { most = area; best = cl; }
            }
            if (best != null) fld.Outer = best;
            else if (g.Narrow > 0) { fld.Outer = new List<LayPt>(); return fld; }
            for (int h = 0; h < ar.Holes.Count; h++)
            {
                var box = g.Boxes.Find(x => x.Area == id && x.Hole == h);
                fld.Holes.Add(box != null ? box.Outer : ar.Holes[h]);
            }
            return fld;
        }

        /// <summary>
        /// The area's field under its own border, with every cut any border's bands made in it
        /// added as holes. Each border's Geo is built or read from the cache here.
        /// </summary>
        public static BorderField Region(PlanScene sc, string id)
        {
            var own = sc.BorderOf(id);
            var fld = RegionCore(sc, id, own != null ? Geo(sc, own) : null);
            foreach (var bd in sc.Borders)
            {
                List<List<LayPt>> cuts;
                if (Geo(sc, bd).Cuts.TryGetValue(id, out cuts))
                    foreach (var c in cuts) fld.Holes.Add(c);
            }
            return fld;
        }

        /// <summary>
        /// Finds points where ring edges of two borders with depths differing by 1 or more run on
        /// in one line and direction and touch end to end. Each is keyed by the sorted first area
        /// ids and the rounded point, and a key already found is skipped. The end tests run in a
        /// fixed order, so ex.B meeting ey.A is checked first.
        /// </summary>
        public static List<WidthStep> WidthSteps(PlanScene sc)
        {
            var geos = sc.Borders.ConvertAll(bd => new KeyValuePair<PlanBorder, PlanGeo>(bd, Geo(sc, bd)));
            var steps = new List<WidthStep>();
            for (int i = 0; i < geos.Count; i++)
                for (int j = i + 1; j < geos.Count; j++)
                    foreach (var ex in geos[i].Value.Ring)
                        foreach (var ey in geos[j].Value.Ring)
                        {
                            if (Math.Abs(ex.D - ey.D) < 1) continue;
                            var ux = BorderGeom.Unit(ex.B - ex.A); var uy = BorderGeom.Unit(ey.B - ey.A);
                            if (Math.Abs(Cross(ux, uy)) > 1e-6 || ex.N.Dot(ey.N) < 0.99 || Math.Abs((ey.A.X - ex.A.X) * ux.Y - (ey.A.Y - ex.A.Y) * ux.X) > 1) continue;
                            LayPt? at = Near(ex.B, ey.A) ? ex.B : Near(ex.A, ey.B) ? ex.A : Near(ex.A, ey.A) ? ex.A : Near(ex.B, ey.B) ? ex.B : (LayPt?)null;
                            if (!at.HasValue) continue;
                            string key = Sorted(geos[i].Key.Areas[0], geos[j].Key.Areas[0]) + "@" + Num(BorderGeom.JsRound(at.Value.X)) + "," + Num(BorderGeom.JsRound(at.Value.Y));
                            if (!steps.Exists(o => o.Key == key))
                                steps.Add(new WidthStep { Key = key, At = at.Value, X = geos[i].Key, Y = geos[j].Key, Ex = ex, Ey = ey });
                        }
            return steps;
        }

        /// <summary>
        /// For each width step set to "stop" in sc.Steps, builds a stop piece on the deeper edge: a
        /// rectangle one unit wide (the owner's unit width) running from the join along that edge,
        /// as deep as the edge, facing its normal.
        /// </summary>
        public static List<PlanStop> StopPieces(PlanScene sc)
        {
            var res = new List<PlanStop>();
            foreach (var st in WidthSteps(sc))
            {
                string how;
                if (!sc.Steps.TryGetValue(st.Key, out how) || how != "stop") continue;
                bool xDeeper = st.Ex.D > st.Ey.D;
                var edge = xDeeper ? st.Ex : st.Ey; var owner = xDeeper ? st.X : st.Y;
                // The edge end nearer the join (within 1) is the join itself, so dir points from
                // the join toward the edge's other end.
                var dir = BorderGeom.Unit(((edge.A - st.At).Length < 1 ? edge.B : edge.A) - st.At);
                var n = edge.N; double w = owner.Spec.Unit.W, d = edge.D;
                var poly = new List<LayPt> { st.At, st.At + dir * w, st.At + dir * w + n * d, st.At + n * d };
                res.Add(new PlanStop { Piece = new BorderPiece { Poly = poly, Kind = PieceKind.Stop, Ratio = 1 }, Owner = owner.Id, Key = st.Key, W = w, D = d });
            }
            return res;
        }

        /// <summary>
        /// A directed edge with its key. Equality is by reference, which the used set and the twin
        /// test in Loops depend on.
        /// </summary>
        class Ed
        {
            public LayPt A, B; public string Key;
            public Ed(LayPt a, LayPt b, string key) { A = a; B = b; Key = key; }
        }
    }
}
