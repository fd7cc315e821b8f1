using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Clipper2Lib;
using ClosedXML.Excel;

namespace LandscapeSuite.Annotation.Tidy
{
    internal static partial class TE
    {
        // ==========================================================
        // SAME SIDE

        // Place each tag at a bent head beside its own plant, within Leader Length where it can.
        internal static void LaySameSide(Ctx c, List<Tgt> list, string how = null)
        {
            // With no tags there is nothing to score or commit.
            if (list.Count == 0) return;
            var L = c.O.Ladder;
            double angle = L != null && L.Angle != null ? L.Angle.Value : 45.0;
            var anchs = new List<double[]>();
            anchs.Add(new[] { angle, 1.0 });
            anchs.Add(new[] { 180 - angle, -1.0 });
            anchs.Add(new[] { 360 - angle, 1.0 });
            anchs.Add(new[] { 180 + angle, -1.0 });
            var anchors = anchs;
            var offs = new List<double>();
            // Tries splits [Stub, Cap] into n equal steps, giving n+1 offsets; for example, Stub
            // 2, Cap 5, Tries 3 gives 2, 3, 4, 5.
            if (L != null && L.Tries > 0 && c.Cap > c.Stub)
            {
                int n = L.Tries;
                for (int s = 0; s <= n; s++) offs.Add(c.Stub + (c.Cap - c.Stub) * s / n);
            }
            else
            {
                // Otherwise the offsets are Stub times 1, 1.75, 2.5, …, up to Cap; for Stub 2 and
                // Cap 5 that is 2, 3.5 and 5.
                for (double m = 1.0; c.Stub * m <= c.Cap + 1e-9; m += 0.75) offs.Add(c.Stub * m);
            }
            // This guarantees at least one offset when Cap is below Stub, because offs[0] is read
            // below.
            if (offs.Count == 0) offs.Add(c.Stub);
            // try one head: anchor×side×offset, within Leader Length
            Func<Tgt, double, double, double, Ev> Sh = (Tgt t, double ang, double L2, double s) =>
            {
                var ap = G.UnitAt(ang);
                Anc an = Extreme(t, ap, true);
                double rad = an.R + L2;
                return EvalTag(c, t, an.X + ap.X * rad, an.Y + ap.Y * rad, an, "h", new Head { Mode = "bend", Side = (int)s }, 0);
            };
            // crowding: how many head spots are clear at the shortest offset
            var scored = new List<KeyValuePair<Tgt, int>>();
            foreach (Tgt t in list)
            {
                int n = 0;
                foreach (var an in anchors)
                {
                    // Crowding is counted only at the shortest offset, with all four anchors, so a
                    // score runs from 0 to 4.
                    if (Sh(t, an[0], offs[0], an[1]).Clear) n++;
                }
                scored.Add(new KeyValuePair<Tgt, int>(t, n));
            }
            // most crowded first (stable; ties: top→bottom, left→right)
            G.StableSort(scored, (u, v) =>
            {
                // The fewest clear spots comes first, so the most constrained tags claim space
                // before their neighbours take it.
                if (u.Value != v.Value) return u.Value.CompareTo(v.Value);
                if (v.Key.Y != u.Key.Y) return v.Key.Y.CompareTo(u.Key.Y);
                return u.Key.X.CompareTo(v.Key.X);
            });
            foreach (var es in scored)
            {
                c.Check();
                Tgt t = es.Key;
                Ev best = null;
                Ev cands = null;
                // Reserve mode applies only when both OffPlants and CleanFirst are set; otherwise
                // a clear head over crowns is accepted right away.
                bool leftover = c.O != null && c.O.OffPlants && c.O.CleanFirst;
                // with Clean First, a clear head that still overlaps crowns is kept in reserve.
                foreach (double off in offs)
                {
                    foreach (var an in anchors)
                    {
                        Ev ev = Sh(t, an[0], off, an[1]);
                        if (ev.Clear && leftover && ev.L.Crowns > 0)
                        {
                            if (cands == null || ev.L.Crowns < cands.L.Crowns) cands = ev;
                            continue;
                        }
                        if (ev.Clear) { best = ev; break; }
                        if (best == null || ev.Bad < best.Bad) best = ev;
                    }
                    // Offsets go from short to long, so the first clear head found is also the
                    // shortest one.
                    if (best != null && best.Clear) break;
                }
                // no clean head spot → the reserve with the fewest crowns, unless a wide search does better.
                if ((best == null || !best.Clear) && cands != null) { best = cands;
                    Ev wh0 = WideSearch(c, t);
                    if (wh0.Clear && wh0.L.Crowns < best.L.Crowns) best = wh0;
                }
                // no clear spot at all → go wide.
                if (!best.Clear) best = WideSearch(c, t);
                Commit(c, best, best.Clear
                    ? (how ?? "same side") + (best.Found != null ? " (wide ladder)" : "")
                    : (how ?? "same side") + (Fits(best) ? " (wide ladder), outside Leader Length: no clear spot inside it" : ", nothing clear"));
            }
        }

        // ==========================================================
        // RAIL
        // Lay crowded tags in a strip along a line of clear paper found on a clearance grid.
        // ==========================================================

        private static void Stamp(RailGrid g, double x0, double y0, double x1, double y1,
            Func<double, double, double> fn)
        {
            double P = g.Reach;
            int i0 = Math.Max(0, (int)Math.Floor((x0 - P - g.Bx0) / g.Sx));
            int i1 = Math.Min(g.Nx - 1, (int)Math.Ceiling((x1 + P - g.Bx0) / g.Sx));
            int j0 = Math.Max(0, (int)Math.Floor((y0 - P - g.By0) / g.Sy));
            int j1 = Math.Min(g.Ny - 1, (int)Math.Ceiling((y1 + P - g.By0) / g.Sy));
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    float d = (float)fn(g.X(i), g.Y(j));
                    // Clearance is a running minimum: stamping the same item twice changes
                    // nothing, and a cell only ever tightens until it is restored from the base.
                    if (d < g.Clr[j * g.Nx + i]) g.Clr[j * g.Nx + i] = d;
                }
        }

        // stamp one tag's bubbles and leader, marking them dirty in the cache.
        private static void GridTag(Ctx c, RailGrid g, TTag tag)
        {
            var cache = c.RailCache as RailCache;
            bool cached = cache != null && cache.G == g;
            foreach (var q in c.Bubbles.L)
                if (q.Owner == tag.Id)
                {
                    GridBub(c, g, q);
                    if (cached) cache.DirtyBox(q);
                }
            for (int i = 0; i + 1 < tag.Leader.Count; i++)
            {
                GridSeg(c, g, tag.Leader[i], tag.Leader[i + 1]);
                if (cached) cache.DirtyRect(Math.Min(tag.Leader[i].X, tag.Leader[i + 1].X), Math.Min(tag.Leader[i].Y, tag.Leader[i + 1].Y),
                                            Math.Max(tag.Leader[i].X, tag.Leader[i + 1].X), Math.Max(tag.Leader[i].Y, tag.Leader[i + 1].Y));
            }
        }

        private static void GridBub(Ctx c, RailGrid g, Bub q)
        {
            double x0, y0, x1, y1;
            q.Box(out x0, out y0, out x1, out y1);
            Stamp(g, x0, y0, x1, y1, (x, y) => G.GapPt(q, x, y) - c.BGap);
        }

        private static void GridSeg(Ctx c, RailGrid g, Pt a, Pt b)
        {
            Stamp(g, Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y),
                (x, y) => G.SegDist(x, y, a, b) - c.SGap - c.Ch);
        }

        // The cells a stamp of this box reaches.
        private static void StampRange(RailGrid g, double x0, double y0, double x1, double y1,
            out int i0, out int i1, out int j0, out int j1)
        {
            double P = g.Reach;
            i0 = Math.Max(0, (int)Math.Floor((x0 - P - g.Bx0) / g.Sx));
            i1 = Math.Min(g.Nx - 1, (int)Math.Ceiling((x1 + P - g.Bx0) / g.Sx));
            j0 = Math.Max(0, (int)Math.Floor((y0 - P - g.By0) / g.Sy));
            j1 = Math.Min(g.Ny - 1, (int)Math.Ceiling((y1 + P - g.By0) / g.Sy));
        }

        // Stamp limited to cells [ci0..ci1]×[cj0..cj1].
        private static void StampIn(RailGrid g, double x0, double y0, double x1, double y1,
            Func<double, double, double> fn, int ci0, int ci1, int cj0, int cj1)
        {
            int i0, i1, j0, j1;
            StampRange(g, x0, y0, x1, y1, out i0, out i1, out j0, out j1);
            i0 = Math.Max(i0, ci0);
            i1 = Math.Min(i1, ci1);
            j0 = Math.Max(j0, cj0);
            j1 = Math.Min(j1, cj1);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    float d = (float)fn(g.X(i), g.Y(j));
                    if (d < g.Clr[j * g.Nx + i]) g.Clr[j * g.Nx + i] = d;
                }
        }

        // The first call builds the whole grid; later ones keep a base of crowns and keep-off
        // areas and stamp again only what has changed since.
        private static RailGrid MakeGrid(Ctx c)
        {
            // The very first call builds without a cache, so a single rail pass pays nothing for
            // the base copy; caching starts from the second call onward.
            if (++c.RailCalls < 2) return MakeGridWhole(c, null);
            var cache = c.RailCache as RailCache;
            if (cache == null || !cache.Fits(c))
            {
                cache = new RailCache();
                c.RailCache = cache;
                return MakeGridWhole(c, cache);
            }
            var g = cache.G;

            // what has left the page since it was stamped marks its cells dirty.
            var cur = new HashSet<Item>();
            foreach (var q in c.Bubbles.L) cur.Add(q);
            foreach (var s in c.Segs.L) cur.Add(s);
            foreach (var old in cache.Stamped)
            {
                if (!cur.Contains(old)) cache.DirtyBox(old);
            }

            long cells = 0;
            // Windows can overlap, so this count may exceed the cells actually touched; it only
            // decides which path to take.
            foreach (var d in cache.Dirty) cells += (long)(d[1] - d[0] + 1) * (d[3] - d[2] + 1);
            long whole = (long)g.Nx * g.Ny;
            // more than a quarter of the grid dirty: restore the whole base and stamp everything
            // again; otherwise restore and restamp only the dirty windows, then stamp what is new.
            if (cells > whole / 4)
            {
                Array.Copy(cache.Base, g.Clr, g.Clr.Length);
                foreach (var q0 in c.Bubbles.L) GridBub(c, g, q0);
                foreach (var s0 in c.Segs.L) GridSeg(c, g, s0.A, s0.B);
            }
            else
            {
                foreach (var d in cache.Dirty)
                {
                    int i0 = d[0], i1 = d[1], j0 = d[2], j1 = d[3];
                    double wx0, wx1, wy0, wy1;
                    for (int j = j0; j <= j1; j++)   // put back out of the base
                        Array.Copy(cache.Base, j * g.Nx + i0, g.Clr, j * g.Nx + i0, i1 - i0 + 1);
                    // The window reaches one cell back and two cells forward, plus Reach, so
                    // anything whose stamp could touch these cells is found by Near.
                    wx0 = g.Bx0 + (i0 - 1) * g.Sx - g.Reach;
                    wx1 = g.Bx0 + (i1 + 2) * g.Sx + g.Reach;
                    wy0 = g.By0 + (j0 - 1) * g.Sy - g.Reach;
                    wy1 = g.By0 + (j1 + 2) * g.Sy + g.Reach;
                    // only what lies near the window is stamped again
                    var bn = c.GB != null ? c.GB.Near(wx0, wy0, wx1, wy1) : (IEnumerable<Bub>)c.Bubbles.L;
                    foreach (var qq in bn)
                    {
                        var q = qq; double a, b, x2, y2; q.Box(out a, out b, out x2, out y2);
                        // StampIn keeps to the dirty window, so cells outside it, which were never
                        // restored, are not stamped a second time.
                        StampIn(g, a, b, x2, y2, (x, y) => G.GapPt(q, x, y) - c.BGap, i0, i1, j0, j1);
                    }
                    var sn = c.GS != null ? c.GS.Near(wx0, wy0, wx1, wy1) : (IEnumerable<Seg>)c.Segs.L;
                    foreach (var ss in sn)
                    {
                        var a = ss.A; var b = ss.B;
                        StampIn(g, Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y),
                            (x, y) => G.SegDist(x, y, a, b) - c.SGap - c.Ch, i0, i1, j0, j1);
                    }
                }
                // New items were never part of a base restore, so a plain full stamp is enough and
                // the minimum in Stamp makes it idempotent.
                foreach (var q in c.Bubbles.L)
                    if (!cache.Stamped.Contains(q)) GridBub(c, g, q);
                foreach (var s in c.Segs.L)
                    if (!cache.Stamped.Contains(s)) GridSeg(c, g, s.A, s.B);
            }
            // Stamped must list what is on the page now, so the next call can tell what was
            // removed since this one.
            cache.Stamped = cur;
            cache.Dirty.Clear();
            return g;
        }

        private static RailGrid MakeGridWhole(Ctx c, RailCache keep)
        {
            var B = c.B;
            double s = Math.Max(1.5 * c.K, 0.2 * c.M);
            double wd = B.X1 - B.X0, ht = B.Y1 - B.Y0;
            while (wd / s * (ht / s) > 2.5e6) s *= 1.5;     // about two and a half million cells
            int nx = Math.Max(1, (int)Math.Round(wd / s));
            int ny = Math.Max(1, (int)Math.Round(ht / s));
            var g = new RailGrid
            {
                Nx = nx, Ny = ny, Sx = wd / nx, Sy = ht / ny,
                Bx0 = B.X0, By0 = B.Y0, Clr = new float[nx * ny]
            };
            for (int j = 0; j < ny; j++)
            {
                double y = g.Y(j);
                for (int i = 0; i < nx; i++)
                {
                    double x = g.X(i);
                    // Cells start at their distance to the nearest page edge, so rails keep c.R
                    // clear of the border as well.
                    g.Clr[j * nx + i] = (float)Math.Min(Math.Min(x - B.X0, B.X1 - x), Math.Min(y - B.Y0, B.Y1 - y));
                }
            }
            // Reach is computed after Sx and Sy are known and pads each stamp by two cells on each
            // axis, so a cell centre near a box edge is still evaluated.
            g.Reach = c.R + c.BGap + 2 * (g.Sx + g.Sy);
            // crowns and keep-off areas form the base, so a later grid can be made by
            // correcting a copy of it rather than again.
            foreach (var cr in c.Crowns.L)
                Stamp(g, cr.X - cr.R, cr.Y - cr.R, cr.X + cr.R, cr.Y + cr.R,
                    (x, y) => G.Dist(x, y, cr.X, cr.Y) - cr.R - c.Gap);
            foreach (var ko in c.KeepOff)
            {
                var box = G.BBoxOf(ko, 0); var koL = ko;
                Stamp(g, box.X0, box.Y0, box.X1, box.Y1,
                    (x, y) => G.PointInPoly(x, y, koL) ? -1.0 : G.PolyDist(x, y, koL) - c.Gap);
            }
            // The base is cloned before bubbles and leaders are stamped, so it holds only crowns
            // and keep-off areas.
            if (keep != null)
            {
                keep.G = g;
                keep.Base = (float[])g.Clr.Clone();
                keep.Key(c);
                foreach (var q in c.Bubbles.L) keep.Stamped.Add(q);
                foreach (var sg in c.Segs.L) keep.Stamped.Add(sg);
            }
            // the page's own words and leaders
            foreach (var q in c.Bubbles.L) GridBub(c, g, q);
            foreach (var sg in c.Segs.L) GridSeg(c, g, sg.A, sg.B);
            return g;
        }

        // Runs of cells at least c.R clear, per grid column (vertical rails) and per row
        // (horizontal rails), as the side setting allows.
        private static List<Rail> FindRails(Ctx c, RailGrid g)
        {
            double reach = c.R;
            var rails = new List<Rail>();
            string side = c.O.Side ?? "auto";
            if (side == "auto" || side == "left" || side == "right")
                for (int i = 0; i < g.Nx; i++)
                {
                    int rs = -1;
                    // The loop runs one step past the last row so that a run reaching the edge is
                    // closed and added.
                    for (int j = 0; j <= g.Ny; j++)
                    {
                        bool ok = j < g.Ny && g.Clr[j * g.Nx + i] >= reach;
                        if (ok && rs < 0) rs = j;
                        if (!ok && rs >= 0) { rails.Add(new Rail { O = 'v', C = g.X(i), A0 = g.Y(rs), A1 = g.Y(j - 1) }); rs = -1; }
                    }
                }
            if (side == "auto" || side == "top" || side == "bottom")
                for (int j = 0; j < g.Ny; j++)
                {
                    int rs = -1;
                    for (int i = 0; i <= g.Nx; i++)
                    {
                        bool ok = i < g.Nx && g.Clr[j * g.Nx + i] >= reach;
                        if (ok && rs < 0) rs = i;
                        if (!ok && rs >= 0) { rails.Add(new Rail { O = 'h', C = g.Y(j), A0 = g.X(rs), A1 = g.X(i - 1) }); rs = -1; }
                    }
                }
            return rails;
        }

        // Like FindRails, but only over the grid lines within HI of the pending tags.
        // Null while HI or any tag's box is not finite, so the caller keeps the full page.
        private static List<Rail> FindRailsNear(Ctx c, RailGrid g, List<Tgt> pending, double HI)
        {
            if (double.IsNaN(HI) || double.IsInfinity(HI)) return null;
            foreach (var t in pending)
            {
                var box = t.BBox;
                if (!Fin(box.X0) || !Fin(box.Y0) || !Fin(box.X1) || !Fin(box.Y1)) return null;
            }
            double R = c.R;
            var rails = new List<Rail>();
            string side = c.O.Side ?? "auto";
            if (side == "auto" || side == "left" || side == "right")
                foreach (var wn in Windows(g, pending, HI, true))
                {
                    int i = wn.Key; int done = 0;
                    foreach (var sp in wn.Value)
                    {
                        for (int j = Math.Max(sp[0], done); j <= sp[1]; j++)
                        {
                            if (g.Clr[j * g.Nx + i] < R) continue;
                            // A run is grown to its full extent even beyond the window, so it
                            // matches the rail FindRails would give; done keeps a merged window
                            // from adding it twice.
                            int rs = j; while (rs > 0 && g.Clr[(rs - 1) * g.Nx + i] >= R) rs--;
                            int re = j; while (re + 1 < g.Ny && g.Clr[(re + 1) * g.Nx + i] >= R) re++;
                            rails.Add(new Rail { O = 'v', C = g.X(i), A0 = g.Y(rs), A1 = g.Y(re) });
                            done = re + 1; j = re;
                        }
                    }
                }
            if (side == "auto" || side == "top" || side == "bottom")
                foreach (var wn in Windows(g, pending, HI, false))
                {
                    int j = wn.Key; int done = 0;
                    foreach (var sp in wn.Value)
                    {
                        for (int i = Math.Max(sp[0], done); i <= sp[1]; i++)
                        {
                            if (g.Clr[j * g.Nx + i] < R) continue;
                            int rs = i; while (rs > 0 && g.Clr[j * g.Nx + rs - 1] >= R) rs--;
                            int re = i; while (re + 1 < g.Nx && g.Clr[j * g.Nx + re + 1] >= R) re++;
                            rails.Add(new Rail { O = 'h', C = g.Y(j), A0 = g.X(rs), A1 = g.X(re) });
                            done = re + 1; i = re;
                        }
                    }
                }
            return rails;
        }

        private static bool Fin(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        // Per grid line, the merged index windows it must be cleared over; lines nothing asks about are absent.
        private static List<KeyValuePair<int, List<int[]>>> Windows(RailGrid g, List<Tgt> pending, double HI, bool cols)
        {
            var byLine = new SortedDictionary<int, List<int[]>>();
            int nLines = cols ? g.Nx : g.Ny, nAlong = cols ? g.Ny : g.Nx;
            double o = cols ? g.Bx0 : g.By0, s = cols ? g.Sx : g.Sy;
            double o2 = cols ? g.By0 : g.Bx0, s2 = cols ? g.Sy : g.Sx;
            foreach (var t in pending)
            {
                var box = t.BBox;
                double lo = cols ? box.X0 : box.Y0, hi = cols ? box.X1 : box.Y1;
                double l2 = cols ? box.Y0 : box.X0, h2 = cols ? box.Y1 : box.X1;
                // Each window widens by HI plus two cells on each side of the box; CellBelow pins
                // to ±1e9, so the long arithmetic and the clamps below can never overflow an int.
                long a = (long)CellBelow(lo - HI, o, s) - 2, b = (long)CellBelow(hi + HI, o, s) + 2;
                long p = (long)CellBelow(l2 - HI, o2, s2) - 2, q = (long)CellBelow(h2 + HI, o2, s2) + 2;
                // a window may hang off the grid; keep only the part the page covers.
                if (a < 0) a = 0;
                if (b >= nLines) b = nLines - 1;
                if (p < 0) p = 0;
                if (q >= nAlong) q = nAlong - 1;
                if (a > b || p > q) continue;
                for (long i = a; i <= b; i++)
                {
                    List<int[]> spans;
                    if (!byLine.TryGetValue((int)i, out spans)) { spans = new List<int[]>(); byLine[(int)i] = spans; }
                    spans.Add(new[] { (int)p, (int)q });
                }
            }
            var merged = new List<KeyValuePair<int, List<int[]>>>();
            foreach (var ln in byLine)
            {
                var spans = ln.Value;
                spans.Sort((x, y) => x[0].CompareTo(y[0]));
                var outSpans = new List<int[]>();
                foreach (var sp in spans)
                {
                    if (outSpans.Count > 0 && sp[0] <= outSpans[outSpans.Count - 1][1] + 1)
                        outSpans[outSpans.Count - 1][1] = Math.Max(outSpans[outSpans.Count - 1][1], sp[1]);
                    else outSpans.Add(new[] { sp[0], sp[1] });
                }
                merged.Add(new KeyValuePair<int, List<int[]>>(ln.Key, outSpans));
            }
            return merged;
        }

        // The grid line a coordinate lies in, pinned to ±1e9 so it always fits an int.
        private static int CellBelow(double v, double o, double s)
        {
            // The half-cell shift treats a cell as centred on its grid line, so a value in the
            // lower half of a cell falls to the line before it.
            double q = Math.Floor((v - o) / s - 0.5);
            // NaN fails both tests and lands on -1e9; the caller is expected to have ruled it out
            // before this point.
            if (!(q < -1e9)) return q > 1e9 ? 1000000000 : (int)q;
            return -1000000000;
        }

        // The sides on which a rail may deflect its leaders: just one when the user has fixed the side.
        private static int[] RailSides(string side, bool V)
        {
            if (side == null || side == "auto") return new[] { 1, -1 };
            // A side that does not fit the rail's orientation gives no sides, so that rail takes
            // no tags.
            if (V) return side == "left" ? new[] { 1 } : side == "right" ? new[] { -1 } : new int[0];
            return side == "bottom" ? new[] { 1 } : side == "top" ? new[] { -1 } : new int[0];
        }

        // How far a bubble on a vertical rail sits out from it: its half width and landing.
        // On a horizontal rail, nothing.
        private static double RailReach(Ctx c, bool V)
        {
            return V ? c.HW + c.Landing : 0.0;
        }

        // A rail's span of acceptable leader ends [lo, hi], shifted by the landing on a horizontal rail.
        private static double[] RailSpan(Ctx c, Rail rail)
        {
            double along = rail.O == 'v' ? 0 : c.Pref * (c.Landing + c.HW);
            double lo = rail.A0 - along, hi = rail.A1 - along;
            return new[] { lo, hi };
        }

        // The cheapest anchor of tag t whose leader can reach the rail on side s (+1/−1).
        // Null if the tag doesn't reach. The cost weighs leader length and how far the leader
        // turns from the base angle.
        private static Pick RailPick(Ctx c, Tgt t, Rail rail, int s)
        {
            bool V = rail.O == 'v';
            var box = t.BBox;
            double rad = t.Kind == "area" ? 0 : c.D * 2;
            double reach = RailReach(c, V);
            double[] span = RailSpan(c, rail);
            double slo = V ? box.X0 : box.Y0, shi = V ? box.X1 : box.Y1;
            double alo = V ? box.Y0 : box.X0, ahi = V ? box.Y1 : box.X1;
            double needNear = reach + c.LFrom;             // closest a leader lets a head get
            double needFar = reach + c.Cap + rad + c.D;    // farthest a leader lets it get
            // This is a quick reject: the box's near and far edges must allow some leader length
            // between LFrom and Cap plus slack.
            if (s > 0 ? shi - rail.C < needNear || slo - rail.C > needFar
                      : rail.C - slo < needNear || rail.C - shi > needFar) return null;
            if (ahi < span[0] - needFar || alo > span[1] + needFar) return null;
            Pick best = null;
            // a small extra cost for the bottom side of a horizontal rail while the side is automatic.
            double turn = V || s <= 0 || (c.O.Side ?? "auto") != "auto" ? 0 : 1.5;
            // Rake is the cotangent of the base angle, so at 45° a head lands one unit along for
            // every unit out; at 89.5° and above it is taken as straight out.
            double rake = BaseAngle(c) >= 89.5 ? 0 : 1 / Math.Tan(BaseAngle(c) * Math.PI / 180), rakeA = Math.Atan(rake);
            foreach (var an in t.EdgeAnchors ?? t.Anchors)
            {
                double cs = V ? an.X : an.Y, ca = V ? an.Y : an.X;
                double o = s * (cs - rail.C) - reach;     // outward from the rail
                double k = o - an.R;
                if (k < c.LFrom || k > c.Cap) continue;
                double a = ca + o * rake;                 // a line laid at the Head's angle
                double lp = G.Clamp(a, span[0], span[1]);
                double dv = Math.Abs(lp - ca);
                // If clamping into the span moves the landing further than the outward distance,
                // the leader would have to lean past 45°, so that anchor is skipped.
                if (Math.Abs(lp - a) > o) continue;       // past the span whatever the angle
                double vis = Math.Sqrt(o * o + dv * dv) - an.R;
                if (vis > c.Cap) continue;
                // The turn term is in degrees scaled by CoverMax, so a leader that deviates from
                // the base angle costs about as much as CoverMax/K per degree of extra length.
                double cost = vis / c.K + CoverMax * Math.Abs(Math.Atan2(lp - ca, o) - rakeA) * 180 / Math.PI + turn;
                if (best == null || cost < best.Cost) best = new Pick { T = t, An = an, Along = a, Cost = cost };
            }
            return best;
        }

        // Lay the picks along one rail at Pitch apart, in the order they lie, swapping slots
        // while leaders cross; the laying is measured and then rolled back. Null if the
        // picks don't fit in the rail's span.
        private static RailLay LayRail(Ctx c, Rail rail, int s, List<Pick> picks)
        {
            bool V = rail.O == 'v';
            int n = picks.Count;
            double pitch = c.Pitch;
            double[] span = RailSpan(c, rail);
            double reach = RailReach(c, V);
            var S = new List<Pick>(picks);
            G.StableSort(S, (p, q) => p.Along.CompareTo(q.Along));
            // n picks at pitch need (n−1)·pitch of span; for example, 4 picks at 3 need 9 units,
            // with a small tolerance.
            if ((n - 1) * pitch > span[1] - span[0] + 1e-9) return null;
            List<double> pos = SpreadOut(S.ConvertAll(p => p.Along), pitch);
            // pull the strip back inside the span from either end
            for (int r = 0; r < 2; r++)
            {
                if (pos[0] < span[0])
                {
                    pos[0] = span[0];
                    for (int i = 1; i < n; i++) pos[i] = Math.Max(pos[i], pos[i - 1] + pitch);
                }
                if (pos[n - 1] > span[1])
                {
                    pos[n - 1] = span[1];
                    for (int i = n - 2; i >= 0; i--) pos[i] = Math.Min(pos[i], pos[i + 1] - pitch);
                }
            }
            Func<int, Pt> slotXY = i => V ? new Pt(rail.C, pos[i]) : new Pt(pos[i], rail.C);
            string dir = V ? "h" : "v";
            Func<Head> head = () => V ? new Head { Mode = "keep", Side = -s } : new Head { Mode = "bend", Side = c.Pref };
            // a block keeps its pick; otherwise the reachable anchor with the least 2·offset + leader room
            Func<Pick, double, Anc> anchorFor = (p, slot) =>
            {
                if (p.T.Kind == "block") return p.An;
                Anc bestAn = p.An;
                double bestCost = double.PositiveInfinity;
                foreach (var an in p.T.Anchors)
                {
                    double cs = V ? an.X : an.Y, ca = V ? an.Y : an.X;
                    double k = s * (cs - rail.C) - reach - an.R;
                    if (k < c.LFrom || k > c.Cap) continue;
                    // Slot distance counts double against leader room, so the anchor nearest the
                    // slot along the rail is preferred over a slightly shorter leader.
                    double cost = 2 * Math.Abs(ca - slot) + k;
                    if (cost < bestCost) { bestCost = cost; bestAn = an; }
                }
                return bestAn;
            };
            int[] which = new int[n];
            for (int i = 0; i < n; i++) which[i] = i;
            Func<int, List<Pt>> leaderOf = i =>
            {
                Pt at = slotXY(which[i]);
                return Assemble(c, at.X, at.Y, anchorFor(S[i], pos[which[i]]), head()).Leader;
            };
            var leaders = new List<List<Pt>>();
            for (int i = 0; i < n; i++) leaders.Add(leaderOf(i));
            // swap slots while any two leaders cross, at most 40 rounds
            for (int round = 0; round < 40; round++)
            {
                bool swapped = false;
                for (int i = 0; i < n; i++)
                    for (int j = i + 1; j < n; j++)
                        if (G.LinesCross(leaders[i], leaders[j]))
                        {
                            int tmp = which[i]; which[i] = which[j]; which[j] = tmp;
                            leaders[i] = leaderOf(i);
                            leaders[j] = leaderOf(j);
                            swapped = true;
                        }
                if (!swapped) break;
            }
            // The whole row is committed so that each tag's check sees its neighbours, then rolled
            // back so that only the caller decides what stays.
            int[] mark = Mark(c);
            var evs = new List<Ev>();
            for (int i = 0; i < n; i++)
            {
                Pt at = slotXY(which[i]);
                Ev e = EvalTag(c, S[i].T, at.X, at.Y, anchorFor(S[i], pos[which[i]]), dir, head(), 0);
                evs.Add(e);
                Commit(c, e, "rail");
            }
            // grade: leader length, the last leg's angle against the rail's side, crowns crossed
            var bad = new List<Pick>();
            double total = 0;
            double ux = V ? s : 0, uy = V ? 0 : s;
            for (int i = 0; i < n; i++)
            {
                Ev e = evs[i];
                Chk chk = Recheck(c, e, 0);
                // A tag that is not clear or runs past Cap adds nothing to the total, so the
                // caller must weigh Bad alongside Cost.
                if (!chk.Clear || e.Vis > c.Cap + 1e-9) bad.Add(S[i]);
                else
                {
                    Pt a = e.Leader[e.Leader.Count - 2], b = e.Leader[e.Leader.Count - 1];
                    double len = G.Dist(a, b);
                    // A zero-length last leg would divide by zero; 1 leaves its direction term at
                    // 0 and its angle at 90°.
                    if (len == 0) len = 1;
                    double ang = Math.Acos(G.Clamp(((b.X - a.X) * ux + (b.Y - a.Y) * uy) / len, -1, 1)) * 180 / Math.PI;
                    total += e.Vis / c.K + 0.3 * ang + 6 * chk.L.Crowns;
                }
            }
            Rollback(c, mark);
            // The reported From and To undo the landing shift that RailSpan applied, so they are
            // in rail coordinates.
            double shift = V ? 0 : c.Pref * (c.Landing + c.HW);
            return new RailLay { Evs = evs, Bad = bad, Cost = total, From = pos[0] + shift, To = pos[n - 1] + shift };
        }
    }
}
