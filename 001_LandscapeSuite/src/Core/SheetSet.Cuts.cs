/*
 * Works out the cuts of a sheet set on a key plan and keeps the naming settings that the sheet
 * rows use. A cell is an int triple. On a path it holds a leg index, a step within that leg and a
 * shift code whose two halves each hold an offset plus 50. In the grid it holds two lattice
 * indices and a 0. Adding or removing a cut only edits the plan's Gone and Extra lists, and
 * whether a cut stands is read back through Frames; after a replan Refollow carries each sheet
 * row's cut number from the old frames to the new ones. Zone ends are kept in ascending order so
 * the zone lookups can walk them in one pass. Naming is stored as JSON in a Db setting; on load,
 * Project Info fields are laid over it and presets fill any list still empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Core
{
    public static partial class SheetSet
    {
        // ---------------------------------------------------------------- cut

        private static bool Reach(List<double[]> q, List<double> arc, double[] from, double t0,
            double X, double Y, out double[] at, out double t)
        {
            // Walks the polyline q forward from arc position t0, where arc[a] is the running
            // length at vertex a, and stops on the first segment whose remaining part reaches an
            // offset of X or Y from `from` along the world axes. On success, `at` is that point
            // and `t` its arc position; false means the path never gets that far.
            at = null; t = 0;
            for (int a = 1; a < q.Count; a++)
            {
                // A segment that ends at or before t0 lies wholly behind the start and is skipped.
                if (arc[a] <= t0 + 1e-9) continue;
                // t1 is the fraction of the segment already used up by t0: with arc[a-1]=5,
                // arc[a]=15 and t0=8 it is 0.3, and it is 0 when the segment starts after t0. The
                // Max guards a zero-length segment against division by zero.
                double t1 = arc[a - 1] >= t0 ? 0
                            : (t0 - arc[a - 1]) / Math.Max(1e-9, arc[a] - arc[a - 1]);
                double bx = q[a - 1][0] + (q[a][0] - q[a - 1][0]) * t1;
                double by = q[a - 1][1] + (q[a][1] - q[a - 1][1]) * t1;
                // (bx,by) is where the search starts on this segment, and (dx,dy) is what is left
                // of the segment from there.
                double dx = q[a][0] - bx, dy = q[a][1] - by;
                // The start is measured from `from`, so each face test below compares one
                // coordinate against ±X or ±Y.
                double mx = bx - from[0], my = by - from[1];
                // best keeps the smallest segment fraction at which any of the four faces is
                // reached, so the earliest crossing wins.
                double best = double.MaxValue;
                foreach (double edge in new[] { X, -X })
                    if (Math.Abs(dx) > 1e-12)
                    {
                        // Solves mx + dx·u = edge. For example, from (0,0) along a segment
                        // (0,0)→(20,0) with X=10 gives u=0.5 for +X, while −X gives −0.5 and is
                        // rejected. A start lying exactly on a face gives u=0 and counts.
                        double u = (edge - mx) / dx;
                        // level on the other face too: a crossing off that face is not a shift
                        if (u >= 0 && u <= 1 && Math.Abs(mx + dx * u) >= X - 1e-9 && u < best) best = u;
                    }
                foreach (double edge in new[] { Y, -Y })
                    if (Math.Abs(dy) > 1e-12)
                    {
                        // The same solve for the ±Y faces. A segment running parallel to an axis
                        // is skipped for that axis by the 1e-12 test.
                        double u = (edge - my) / dy;
                        if (u >= 0 && u <= 1 && Math.Abs(my + dy * u) >= Y - 1e-9 && u < best) best = u;
                    }
                // No face is reached inside this segment, so the search goes on to the next one.
                if (best == double.MaxValue) continue;
                at = new[] { bx + dx * best, by + dy * best };
                // The arc position is where the remaining part starts plus its length times best.
                // In the example above, a start at arc 0 and best 0.5 give t=10 and at=(10,0).
                t = Math.Max(t0, arc[a - 1]) + Math.Sqrt(dx * dx + dy * dy) * best;
                return true;
            }
            return false;
        }
        private static bool ChordFits(List<double[]> pts, int a, int c, double tol)
        {
            // Tests whether the straight chord from pts[a] to pts[c] can stand in for every point
            // between them. Each inner point must lie within tol of the chord, and no inner vertex
            // may turn by LegTurnDeg or more.
            double ux = pts[c][0] - pts[a][0], uy = pts[c][1] - pts[a][1];
            double len = Math.Sqrt(ux * ux + uy * uy);
            // A chord shorter than 1e-6 has no usable direction and never fits. When c is a+1
            // there are no inner points, so any longer chord fits.
            if (len < 1e-6) return false;
            for (int m = a + 1; m < c; m++)
            {
                double vx = pts[m][0] - pts[a][0], vy = pts[m][1] - pts[a][1];
                // The cross product divided by the chord length is the perpendicular distance. For
                // example, a=(0,0), c=(10,0) and m=(5,0.3) give |5·0 − 0.3·10|/10 = 0.3.
                if (Math.Abs(vx * uy - vy * ux) / len > tol) return false;
                double hx = pts[m][0] - pts[m - 1][0], hy = pts[m][1] - pts[m - 1][1];
                double kx = pts[m + 1][0] - pts[m][0];
                // The turn at m is the difference between the incoming and outgoing headings in
                // degrees; that raw difference can run up to 360.
                double jog = Math.Abs(Math.Atan2(pts[m + 1][1] - pts[m][1], kx) - Math.Atan2(hy, hx)) * 180 / Math.PI;
                // For example, headings of 170° and −170° differ by 340, which folds to a 20°
                // corner.
                if (jog > 180) jog = 360 - jog;          // the absolute corner
                if (jog >= LegTurnDeg) return false;
            }
            return true;
        }

        // Where a path cell's own frame would sit.
        private static Frame PathCellFrame(KeyPlan k, Road P, int[] cell)
        {
            // The cell's step indexes into the leg's share of P.Walk, starting at leg.K0.
            Leg leg = P.Legs[cell[0]];
            // A step outside the leg's N points has no frame.
            if (cell[1] < 0 || cell[1] >= leg.N) return null;
            double[] at = P.Walk[leg.K0 + cell[1]];
            double w = k.Fw, h = k.Fh;
            double pitch = w * (1 - k.Ovf);
            // The shift code's low two digits minus 50 give the sideways offset and the rest minus
            // 50 gives the cross offset, so 5050 is (0,0) and 5051 is (1,0).
            int a = cell[2] % 100 - 50, b = cell[2] / 100 - 50;
            double rad = k.UcsAngle * Math.PI / 180, ca = Math.Cos(rad), sa = Math.Sin(rad);
            // Each sideways shift moves w − pitch, which is w·Ovf. With w=400 and Ovf=0.1 the
            // pitch is 360, so one shift moves 40.
            double dx = a * (w - pitch), dy = b * (h - pitch);
            // The local offset is turned by the plan's UCS angle into world coordinates. Only the
            // home cell carries the walk point's arc value as T; shifted cells get −1.
            return new Frame { Cx = at[0] + dx * ca - dy * sa,
                               Cy = at[1] + dx * sa + dy * ca,
                               W = w, H = h, A = k.UcsAngle,
                               T = cell[2] == Home ? at[2] : -1 };
        }


        /// <summary> The cell beside a cut on the side shown. On a path the cut's shift code
        /// steps one way; in the grid the step goes along the lattice axis nearest that side.</summary>
        public static int[] CellNext(KeyPlan k, Frame me, string side)
        {
            // Returns null when the frame has no cell, so only frames placed from a cell can step
            // to a neighbour.
            if (k == null || me == null || me.Cell == null) return null;
            double rad = me.A * Math.PI / 180, ca = Math.Cos(rad), sa = Math.Sin(rad);
            // down is the world direction of the requested side in the frame's own rotation. Any
            // side other than right, left or up is treated as down.
            double[] down = side == "right" ? new[] { ca, sa } : side == "left" ? new[] { -ca, -sa }
                          : side == "up" ? new[] { -sa, ca } : new[] { sa, -ca };
            if (k.Mode == "path")
            {
                if (PathLegs(k) == null) return null;
                // On a path the neighbour is the same leg and step with its shift code nudged by
                // one. As with the direction above, any side other than right, left or up
                // decrements the cross offset.
                int s = me.Cell[2] % 100 - 50, t = me.Cell[2] / 100 - 50;
                if (side == "right") s++; else if (side == "left") s--;
                else if (side == "up") t++; else t--;
                return new[] { me.Cell[0], me.Cell[1], ShiftCode(s, t) };
            }
            // In the grid, the side's direction is projected onto the two lattice step vectors.
            LatticeSteps(k, out var une, out var avant, out _);
            double a = down[0] * une[0] + down[1] * une[1];
            double b = down[0] * avant[0] + down[1] * avant[1];
            var n = new[] { me.Cell[0], me.Cell[1], 0 };
            // The cell moves along whichever lattice axis lines up better with the side, and a tie
            // goes to the second index. For example, A=0, side "right", une=(1,0) and avant=(0,1)
            // give a=1, b=0, so n[1] goes up by one.
            if (Math.Abs(a) >= Math.Abs(b)) n[1] += a > 0 ? 1 : -1;
            else n[0] += b > 0 ? 1 : -1;
            return n;
        }

        /// <summary> Whether that position has a cut standing (its own, or a frame standing
        /// on the ground a path cell would take).</summary>
        public static bool CellOn(KeyPlan k, int[] cell)
        {
            // A null plan or cell reports no cut, so callers treat it as free.
            if (k == null || cell == null) return false;
            string key = CellKey(cell);
            var F = Frames(k);
            // A frame built from exactly this cell counts as standing.
            foreach (var f in F) if (f.Cell != null && CellKey(f.Cell) == key) return true;
            if (k.Mode == "path")
            {
                Road P = PathLegs(k);
                if (P == null) return false;
                // On a path, a cell can also be taken by any frame sitting on the same ground. A
                // cell beyond its leg's range reports true, so it can never be added.
                Frame box = PathCellFrame(k, P, cell);
                if (box == null) return true;
                foreach (var f in F)
                    if (Math.Abs(f.Cx - box.Cx) < 1 && Math.Abs(f.Cy - box.Cy) < 1) return true;
            }
            return false;
        }

        /// <summary> Take a cut in - whether it was one the plan removed (Gone) or one beside it
        /// (Extra). False when it is already standing on that ground.</summary>
        public static bool AddCell(KeyPlan k, int[] cell)
        {
            if (k == null || cell == null) return false;
            // Only an exact cell-key match blocks the add here; the path ground test in CellOn is
            // not applied.
            foreach (var f in Frames(k))
                if (f.Cell != null && CellKey(f.Cell) == CellKey(cell)) return false;
            int g = -1;
            // If the key appears in Gone more than once, the last match is the one removed.
            for (int i = 0; i < k.Gone.Count; i++) if (CellKey(k.Gone[i]) == CellKey(cell)) g = i;
            // A cell the plan had dropped comes back by leaving Gone; any other cell is recorded
            // in Extra. The caller's array itself goes into the list.
            if (g >= 0) k.Gone.RemoveAt(g); else k.Extra.Add(cell);
            return true;
        }

        /// <summary> Take a standing cut out - an extra one back off, one the plan made as Gone.
        /// Never the last of them.</summary>
        public static bool RemoveCell(KeyPlan k, int[] cell)
        {
            // Refuses to bring the plan below one cut.
            if (k == null || cell == null || CutCount(k) <= 1) return false;
            int e = -1;
            // An extra cut is undone by taking it off Extra, again the last match if duplicated.
            for (int i = 0; i < k.Extra.Count; i++) if (CellKey(k.Extra[i]) == CellKey(cell)) e = i;
            if (e >= 0) k.Extra.RemoveAt(e);
            else if (!Has(k.Gone, cell)) k.Gone.Add(cell);
            return true;
        }

        /// <summary>
        /// Same as the four-argument form, but rows whose cut is lost are not recorded anywhere.
        /// </summary>
        public static List<ProjectSheet> Refollow(List<Frame> before, List<Frame> after, List<ProjectSheet> sheets)
        {
            return Refollow(before, after, sheets, null);
        }

        /// <summary>
        /// Positions move, drawings do not, so each row follows its cut from the
        /// frames before a replan to the frames after it: by footprint, then by
        /// place, then by name. A row whose cut is gone gets -1, and when lostFrom
        /// is given the frame it sat on is recorded under the row's id.
        /// Returns the rows whose cut changed.
        /// </summary>
        public static List<ProjectSheet> Refollow(List<Frame> before, List<Frame> after, List<ProjectSheet> sheets,
            Dictionary<string, Frame> lostFrom)
        {
            // Rows are changed in place; the returned list only names the ones whose cut number
            // changed.
            var moved = new List<ProjectSheet>();
            if (sheets == null) return moved;
            before = before ?? new List<Frame>(); after = after ?? new List<Frame>();

            // the record a row keeps: the footprint its cut produced
            var wasByMark = new Dictionary<int, Frame>();
            // Old frames are indexed by cut number; if two share a number, the later one wins.
            foreach (var f in before) if (f != null) wasByMark[f.I] = f;
            var nowByKey = new Dictionary<string, int>();
            // New frames are indexed by footprint key, and frames with an empty key cannot be
            // matched that way.
            foreach (var f in after) if (f != null && f.Key.Length > 0) nowByKey[f.Key] = f.I;

            foreach (var r in sheets)
            {
                // Rows already set to −1 are skipped too, so a lost row stays lost and is not
                // matched again.
                if (r == null || r.Cut <= 0) continue;                  // not a cut (stages)
                // was is null when the row's number has no frame in the old list; the place and
                // name searches then get null.
                wasByMark.TryGetValue(r.Cut, out var was);
                int found;
                if (was != null && was.Key.Length > 0 && nowByKey.TryGetValue(was.Key, out found))
                { }                                                     // the same footprint
                else
                {
                    found = ByPlace(was, after);                                        // beside where it sat
                    if (found <= 0) found = ByName(PartNamed(r), after, was);          // last resort: the name
                    if (found <= 0)
                    {
                        found = -1;                    // gone: a blank, and the Assignments list
                        if (lostFrom != null && was != null && !string.IsNullOrEmpty(r.Id)) lostFrom[r.Id] = was;
                    }
                }
                // For example, a row on cut 3 whose old footprint now belongs to frame 5 becomes 5
                // and is reported; a row whose number comes out the same is not reported.
                if (found != r.Cut) { r.Cut = found; moved.Add(r); }
            }
            return moved;
        }

        /// <summary>The cuts beside cut i on each of its sides, measured in its own frame.
        /// On a path the road decides which side the next and previous cuts of the run lie on.</summary>
        public static Neighbours NeighboursOf(KeyPlan k, int i)
        {
            // i is 1-based and is looked up by position in Frames. Each side holds a cut number,
            // and a side with no neighbour keeps the Neighbours default.
            var A = new Neighbours();
            if (k == null || i < 1) return A;
            var F = Frames(k);
            if (i > F.Count) return A;
            var me = F[i - 1];
            double r = me.A * Math.PI / 180, ca = Math.Cos(r), sa = Math.Sin(r);
            // 9 stands for "none found yet" on each side, in units of this frame's size; a nearer
            // candidate replaces it.
            double up = 9, dn = 9, lt = 9, rt = 9;
            foreach (var f in F)
            {
                if (f.I == me.I) continue;
                double dx = f.Cx - me.Cx, dy = f.Cy - me.Cy;
                double u = dx * ca + dy * sa;                // local +x (the road)
                double v = -dx * sa + dy * ca;               // local +y (across it)
                // A frame turned more than 45° (mod 180) from this one has its width and height
                // swapped, so a 90° frame of 400×300 is measured as 300×400.
                double hw = (Math.Abs(f.A - me.A) % 180) > 45 ? f.H : f.W;
                double hh = (Math.Abs(f.A - me.A) % 180) > 45 ? f.W : f.H;
                // Only frames whose rectangles overlap this one count. Centres at exactly half the
                // summed size apart only touch and are left out.
                if (Math.Abs(u) >= (me.W + hw) / 2 - 1e-6 || Math.Abs(v) >= (me.H + hh) / 2 - 1e-6) continue;
                // Offsets are scaled by this frame's own width and height before the side is
                // chosen. For example, W=400, H=300, u=360 and v=30 give du=0.9 and dv=0.1, so the
                // frame is a Right neighbour at d≈0.91.
                double du = u / me.W, dv = v / me.H, d = Math.Sqrt(du * du + dv * dv);
                if (Math.Abs(du) >= Math.Abs(dv))
                {
                    if (u > 0) { if (d < rt) { rt = d; A.Right = f.I; } }
                    else if (d < lt) { lt = d; A.Left = f.I; }
                }
                else if (v > 0) { if (d < up) { up = d; A.Up = f.I; } }
                else if (d < dn) { dn = d; A.Down = f.I; }
            }

            // on a path the next and previous cuts of the run are found by the side
            // the road leaves this cut on, going forward or back along it
            if (k.Mode == "path" && me.Cell != null && me.Cell[2] == Home && me.T >= 0)
            {
                // Road-run neighbours replace whatever the overlap test put on the side where the
                // road exits. If the road never crosses an edge, nothing is assigned.
                var segs = PathSegs(k);
                if (segs.Count > 0)
                {
                    foreach (var f in F)
                    {
                        if (f.Cell == null || f.Cell[2] != Home || f.I == me.I) continue;
                        // The next home cut is the next step in the same leg, or step 0 of the
                        // next leg when this cut is the last standing in its own leg.
                        bool fwd = (f.Cell[0] == me.Cell[0] && f.Cell[1] == me.Cell[1] + 1)
                                || (f.Cell[0] == me.Cell[0] + 1 && f.Cell[1] == 0 && IsLast(F, me));
                        // The previous home cut is the step before in the same leg, or the last
                        // standing cut of the previous leg when this cut is the first standing in
                        // its leg.
                        bool back = (f.Cell[0] == me.Cell[0] && f.Cell[1] == me.Cell[1] - 1)
                                 || (f.Cell[0] == me.Cell[0] - 1 && IsLast(F, f) && me.Cell[1] == FirstK(F, me.Cell[0]));
                        if (!fwd && !back) continue;
                        // Going forward, the road is followed from this cut's arc position
                        // onwards; going back, it is followed towards the start.
                        int leave = RoadLeaves(segs, me, fwd);
                        if (leave == 1) A.Right = f.I;
                        else if (leave == 2) A.Left = f.I;
                        else if (leave == 3) A.Up = f.I;
                        else if (leave == 4) A.Down = f.I;
                    }
                }
            }
            return A;
        }

        private static bool IsLast(List<Frame> F, Frame f)
        {
            // True when no other home frame in the same leg has a higher step.
            foreach (var o in F)
                if (o.Cell != null && o.Cell[2] == Home && o.Cell[0] == f.Cell[0] && o.Cell[1] > f.Cell[1])
                    return false;
            return true;
        }
        /// <summary>The lowest cut number standing in a leg.</summary>
        private static int FirstK(List<Frame> F, int leg)
        {
            // Returns int.MaxValue when the leg has no home frames, which then matches no step.
            int k = int.MaxValue;
            foreach (var f in F)
                if (f.Cell != null && f.Cell[2] == Home && f.Cell[0] == leg)
                    k = Math.Min(k, f.Cell[1]);
            return k;
        }

        /// <summary>How far a ray from a point inside the cut runs to the cut's edge;
        /// 0 when the point lies outside it.</summary>
        private static double ExitDist(Frame f, double px, double py, double dx, double dy)
        {
            // Point and direction are both turned into the frame's axes, so the edges become ±hw
            // and ±hh.
            double rad = f.A * Math.PI / 180, ca = Math.Cos(rad), sa = Math.Sin(rad);
            double hw = f.W / 2, hh = f.H / 2;
            double lx = px - f.Cx, ly = py - f.Cy;
            double ux = lx * ca + ly * sa, vy = -lx * sa + ly * ca;
            double du = dx * ca + dy * sa, dv = -dx * sa + dy * ca;
            if (Math.Abs(ux) > hw + 1e-9 || Math.Abs(vy) > hh + 1e-9) return 0;
            double bu = double.MaxValue;
            // The smallest positive step to a side face is taken. The result is a distance only
            // when (dx,dy) has unit length; for example, a 10×6 frame at the origin, point (2,0)
            // and direction (1,0) give (5−2)/1 = 3.
            if (du > 1e-12) bu = Math.Min(bu, (hw - ux) / du); else if (du < -1e-12) bu = Math.Min(bu, (-hw - ux) / du);
            if (dv > 1e-12) bu = Math.Min(bu, (hh - vy) / dv); else if (dv < -1e-12) bu = Math.Min(bu, (-hh - vy) / dv);
            // A zero direction finds no face and gives 0, the same as a point outside the frame.
            return bu == double.MaxValue ? 0 : Math.Max(0, bu);
        }

        /// <summary>Which side the road leaves a cut on, following its run; 0 if it
        /// never crosses an edge. Forward follows ascending road arc, backward
        /// the way it came. 1 right, 2 left, 3 up, 4 down.</summary>
        private static int RoadLeaves(List<double[]> segs, Frame me, bool forward)
        {
            // segs rows are read as start x, start y, direction x, direction y per unit of arc,
            // length, and start arc. Points are taken as start + direction × (t − start arc).
            double rad = me.A * Math.PI / 180, ca = Math.Cos(rad), sa = Math.Sin(rad);
            double hw = me.W / 2, hh = me.H / 2;
            Func<double, double, double[]> loc = (x, y) =>
            {
                double lx = x - me.Cx, ly = y - me.Cy;
                return new[] { lx * ca + ly * sa, -lx * sa + ly * ca };
            };
            // The road's total length is the last segment's start arc plus its length, and the
            // cut's arc position is clamped into that range.
            double total = segs[segs.Count - 1][5] + segs[segs.Count - 1][4];
            double tEnd = Math.Max(0, Math.Min(total, me.T));
            for (int i = forward ? 0 : segs.Count - 1; forward ? i < segs.Count : i >= 0; i += forward ? 1 : -1)
            {
                var s = segs[i];
                double a = s[5], b = s[5] + s[4];
                // Each segment is trimmed to the part beyond the cut's arc in the chosen
                // direction. lo is where that part starts and hi where it ends; for a backward
                // walk hi is below lo.
                double lo = forward ? Math.Max(tEnd, a) : Math.Min(tEnd, b);
                double hi = forward ? b : a;
                // Segments lying wholly on the wrong side of the cut are skipped.
                if (forward ? hi <= lo + 1e-9 : hi >= lo - 1e-9) continue;
                var p1 = loc(s[0] + s[2] * (lo - a), s[1] + s[3] * (lo - a));
                var p2 = loc(s[0] + s[2] * (hi - a), s[1] + s[3] * (hi - a));
                // best starts at 2, so any crossing fraction in [0,1] beats it.
                double best = 2; int side = 0;
                foreach (var e in new[] { new[] { p1[0], p2[0], hw, 1.0 }, new[] { p1[0], p2[0], -hw, 2.0 },
                                          new[] { p1[1], p2[1], hh, 3.0 }, new[] { p1[1], p2[1], -hh, 4.0 } })
                {
                    double q1 = e[0], q2 = e[1], v = e[2];
                    // A face counts only when the piece goes from inside it to beyond it. A piece
                    // that is already outside, or one coming back in, is ignored.
                    if (!(v > 0 ? (q1 <= v && q2 > v) : (q1 >= v && q2 < v))) continue;
                    // For example, hw=5 with local ends (0,0) and (10,2) crosses the right face at
                    // fr=0.5 and does not reach an hh=3 top face, so the side is 1.
                    double fr = (v - q1) / (q2 - q1);
                    if (fr < best) { best = fr; side = (int)e[3]; }
                }
                // The first segment with a crossing decides; later segments are not looked at.
                if (side != 0) return side;
            }
            return 0;
        }

        // ---------------------------------------------------------------- zones

        /// <summary>
        /// Keep the zone ends in order within the cut count: every zone keeps at
        /// least one cut where it can, and the last zone ends at the last cut.
        /// Returns the number of zones.
        /// </summary>
        public static int ReflowZones(KeyPlan k)
        {
            if (k == null) return 0;
            // The cut count is read before the zone list is checked, and ZoneEnds is rewritten in
            // place.
            int n = CutCount(k);
            if (k.ZoneEnds.Count == 0) return 0;
            int prev = 1;
            for (int z = 0; z < k.ZoneEnds.Count; z++)
            {
                bool last = z == k.ZoneEnds.Count - 1;
                // room is the latest end that still leaves one cut for each later zone.
                int room = n - (k.ZoneEnds.Count - 1 - z);
                // For example, n=10 and ends [4,12,3] become [4,9,10]. When there are more zones
                // than cuts, the Max keeps the ends ascending and the last zones can end up with
                // no cut.
                int end = last ? n : Math.Max(prev, Math.Min(k.ZoneEnds[z], room));
                k.ZoneEnds[z] = end;
                prev = end + 1;
            }
            return k.ZoneEnds.Count;
        }

        /// <summary>
        /// Index 0 gives "A" and 2 gives "C"; only 0–25 give capital letters.
        /// </summary>
        public static string ZoneLetter(int idx) { return ((char)('A' + idx)).ToString(); }

        /// <summary>Which zone a cut's number falls in; "" when zones are off.</summary>
        public static string ZoneOf(KeyPlan k, int cut)
        {
            // Cut numbers are 1-based, and anything below 1 has no zone.
            if (k == null || !k.ZonesOn || cut < 1) return "";
            int start = 1;
            for (int z = 0; z < k.ZoneEnds.Count; z++)
            {
                // The ends must ascend, as ReflowZones keeps them. With ends [4,9,10], cut 6 falls
                // in 5..9 and gives "B", and a cut past the last end gives "".
                if (cut >= start && cut <= k.ZoneEnds[z]) return ZoneLetter(z);
                start = k.ZoneEnds[z] + 1;
            }
            return "";
        }

        /// <summary>First cut number of a zone — "per zone" counts from here.</summary>
        public static int ZoneStart(KeyPlan k, int idx)
        {
            // Zone 0, or an index past the list, starts at cut 1.
            if (k == null || idx <= 0) return 1;
            if (idx - 1 >= k.ZoneEnds.Count) return 1;
            return k.ZoneEnds[idx - 1] + 1;
        }

        /// <summary>The cut number within its zone: 3,4,5 → A1 A2 A3 → 1 2 3.</summary>
        public static int CutInZone(KeyPlan k, int cut)
        {
            string z = ZoneOf(k, cut);
            if (z.Length == 0) return cut;
            // The letter is turned back into a zone index. With ends [4,9,10], cut 6 gives "B",
            // which starts at 5, so the result is 2.
            return cut - ZoneStart(k, z[0] - 'A') + 1;
        }

        /// <summary>The row that puts a category drawing on a cut, if any.</summary>
        public static ProjectSheet SheetOn(List<ProjectSheet> sheets, Dictionary<string, string> dwgCat,
            int cut, string cat)
        {
            // The first row with that cut and a matching category wins. Categories are compared
            // ignoring case.
            if (sheets == null || cut < 1) return null;
            foreach (var s in sheets)
                if (s.Cut == cut && string.Equals(CatOf(s, dwgCat), cat, StringComparison.OrdinalIgnoreCase))
                    return s;
            return null;
        }

        // ---------------------------------------------------------------- project fields

        public static string ProjectFieldName(string f)
        {
            // A null field is read as "code", and any unknown field falls back to the project
            // code.
            switch ((f ?? "code").ToLowerInvariant())
            {
                case "no": return "project number";
                case "originator": return "originator";
                case "discipline": return "discipline";
                case "client": return "client";
                case "volume": return "volume";
                case "site": return "site";
                default: return "project code";
            }
        }

        /// <summary>The Project Info fields that are set; "code" is left out.</summary>
        public static Dictionary<string, string> LoadProjectInfo()
        {
            // Keys ignore case. A field whose setting has never been written reads null and is
            // left out, while a saved empty string is kept.
            var F = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in ProjectFields)
            {
                if (f == "code") continue;                         // not kept in Project Info
                string v = Db.GetSetting(InfoKey + f);
                if (v != null) F[f] = v;
            }
            return F;
        }

        /// <summary>Whether any Project Info field was ever saved.</summary>
        public static bool HasProjectInfo()
        {
            // An empty saved value still counts, and SaveProjectInfo writes every field, so after
            // any save this is true.
            foreach (var f in ProjectFields)
                if (f != "code" && Db.GetSetting(InfoKey + f) != null) return true;
            return false;
        }

        /// <summary>
        /// Writes every Project Info field except "code". A field missing from the dictionary is
        /// saved as "", which clears its earlier value. Key case follows the comparer of the
        /// dictionary passed in.
        /// </summary>
        public static void SaveProjectInfo(Dictionary<string, string> fields)
        {
            if (fields == null) return;
            foreach (var f in ProjectFields)
            {
                if (f == "code") continue;
                string v; fields.TryGetValue(f, out v);
                Db.SetSetting(InfoKey + f, (v ?? "").Trim());
            }
        }

        public static string ProjectFieldHint(string f)
        {
            // Hint text for each field, with the same null and unknown fallback as the field
            // names.
            switch ((f ?? "code").ToLowerInvariant())
            {
                case "no": return "the office's, year + serial — 25212";
                case "originator": return "the office on every deliverable — PIN";
                case "discipline": return "we are only landscape — LND or LS";
                case "client": return "the client's code — 639";
                case "volume": return "a volume code some clients want — 00";
                case "site": return "a site code some clients want — 01";
                default: return "the project's, from Project Info";
            }
        }

        // ---------------------------------------------------------------- stage presets

        /// <summary>The stage codes of a preset: shorthand numbers, or letters.</summary>
        public static Dictionary<string, string> StagePreset(string name)
        {
            var D = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Any name starting with "letters", in any case, gives letter codes. Every other name,
            // null included, gives the shorthand numbers, where Construction and As-Built share
            // "00".
            bool L = name != null && name.StartsWith("letters", StringComparison.OrdinalIgnoreCase);
            D["Concept"] = L ? "CD" : "2";
            D["Schematic"] = L ? "SC" : "3";
            D["Detailed Design"] = L ? "DD" : "5";
            D["Tender"] = L ? "TD" : "6";
            D["Construction"] = L ? "CO" : "00";
            D["As-Built"] = L ? "AB" : "00";
            return D;
        }

        // ---------------------------------------------------------------- presets

        public static List<Seg> Preset(string name)
        {
            // Each call builds a new list, so a caller may edit it freely.
            var s = new List<Seg>();
            // A null or unknown name falls to the default pattern.
            switch (name)
            {
                case "Pinnacle · PIN-DCC-PRC-001":
                    s.Add(new Seg { K = "project", F = "no" }); s.Add(new Seg { K = "text", V = "-" });
                    s.Add(new Seg { K = "project", F = "originator" }); s.Add(new Seg { K = "text", V = "-" });
                    s.Add(new Seg { K = "project", F = "discipline" }); s.Add(new Seg { K = "text", V = "-" });
                    s.Add(new Seg { K = "text", V = "DRG" }); s.Add(new Seg { K = "text", V = "-" });
                    s.Add(new Seg { K = "drawing" }); s.Add(new Seg { K = "text", V = "-" });
                    s.Add(new Seg { K = "category" }); s.Add(new Seg { K = "level" }); s.Add(new Seg { K = "sequence", Scope = "category", Pad = 2 });
                    break;
                case "25212 · Naming_Convention_00":
                    s.Add(new Seg { K = "project", F = "no" }); s.Add(new Seg { K = "text", V = "-" });
                    s.Add(new Seg { K = "project", F = "originator" }); s.Add(new Seg { K = "text", V = "-" });
                    s.Add(new Seg { K = "text", V = "DRW" }); s.Add(new Seg { K = "text", V = "-" });
                    s.Add(new Seg { K = "project", F = "discipline" }); s.Add(new Seg { K = "text", V = "-" });
                    s.Add(new Seg { K = "category" }); s.Add(new Seg { K = "level" }); s.Add(new Seg { K = "sequence", Scope = "category", Pad = 2 });
                    break;
                case "US NCS (L-101)":
                    s.Add(new Seg { K = "category" }); s.Add(new Seg { K = "text", V = "-" }); s.Add(new Seg { K = "sequence", Scope = "category", Pad = 3 });
                    break;
                case "Project Code + Number":
                    s.Add(new Seg { K = "project", F = "code" }); s.Add(new Seg { K = "text", V = "-" });
                    s.Add(new Seg { K = "category" }); s.Add(new Seg { K = "text", V = "-" }); s.Add(new Seg { K = "sequence", Scope = "set", Pad = 3 });
                    break;
                case "Per drawing":
                    s.Add(new Seg { K = "drawing" }); s.Add(new Seg { K = "text", V = "-" }); s.Add(new Seg { K = "sequence", Scope = "drawing", Pad = 2 });
                    break;
                case "Plain number":
                    s.Add(new Seg { K = "sequence", Scope = "set", Pad = 3 });
                    break;
                default:
                    s.Add(new Seg { K = "project", F = "client" }); s.Add(new Seg { K = "text", V = "." });
                    s.Add(new Seg { K = "project", F = "originator" }); s.Add(new Seg { K = "text", V = "." });
                    s.Add(new Seg { K = "text", V = "LS" }); s.Add(new Seg { K = "text", V = "." });
                    s.Add(new Seg { K = "category" }); s.Add(new Seg { K = "text", V = "." });
                    s.Add(new Seg { K = "project", F = "volume" }); s.Add(new Seg { K = "text", V = "." });
                    s.Add(new Seg { K = "sequence", Scope = "set", Pad = 2 });
                    break;
            }
            return s;
        }

        // ---------------------------------------------------------------- persistence

        public static Naming LoadNaming()
        {
            // The naming is taken from the first source that works: this drawing's saved JSON,
            // then the office standard, then an empty Naming.
            Naming nm = null;
            try
            {
                string raw = Db.GetSetting(NmKey);
                // If parsing throws, nm stays null and the office standard is tried next.
                if (!string.IsNullOrWhiteSpace(raw)) { nm = NamingFrom(Json.Parse(raw)); nm.Saved = true; }
            }
            catch (Exception e) { Fault.Note("SheetSet.LoadNaming", e); }

            if (nm == null)
            {
                var s = LoadOffice();
                if (s != null)
                {
                    // The office naming goes through NamingJson without the code and is read back,
                    // so it is parsed the same way as stored JSON.
                    nm = NamingFrom(Json.Parse(NamingJson(s.Nm, false)));
                    nm.Saved = false;                              // the standard's, not this drawing's
                }
            }
            if (nm == null) nm = new Naming();

            // Project Info wins over whatever the naming carried: it is the
            // single source of the project's data, so these fields are not
            // edited here.
            try { foreach (var kv in LoadProjectInfo()) nm.Fields[kv.Key] = kv.Value; }
            catch (Exception e) { Fault.Note("SheetSet.LoadNaming/info", e); }

            // This runs after Project Info is applied, so only lists still empty take presets.
            Defaults(nm);                                          // fill whatever is still empty
            return nm;
        }

        private static void Defaults(Naming nm)
        {
            // Each list is filled only when empty, from the first title preset and the first stage
            // preset.
            if (nm.Title.Count == 0) nm.Title = Preset(PresetNames[0]);
            if (nm.Words.Count == 0) nm.Words = DefaultWords();
            if (nm.StageCodes.Count == 0) nm.StageCodes = StagePreset(StagePresetNames[0]);
            if (nm.Match.Count == 0) nm.Match = DefaultMatchLabel();
        }

        public static List<Seg> DefaultWords()
        {
            // The default label: plan, a separator, the word PART, then the cut padded to three
            // digits and counted per plan.
            return new List<Seg>
            {
                new Seg { K = "plan" }, new Seg { K = "text", V = " · " }, new Seg { K = "text", V = "PART" },
                new Seg { K = "text", V = " " }, new Seg { K = "cut", Pad = 3, Per = "plan" }
            };
        }

        internal static Naming NamingFrom(Json.Node n)
        {
            // A null node yields an empty Naming, which Defaults later fills.
            var nm = new Naming();
            if (n == null) return nm;
            nm.Title = Segs(n["title"]);
            nm.Words = Segs(n["words"]);
            nm.Match = Segs(n["match"]);
            nm.MatchMm = Dv(n, "mm", 2.5);
            // The flag is off only when the stored text is exactly "false"; a missing key leaves
            // it on.
            nm.MineOut = n["mineOut"] == null || n["mineOut"].Text != "false";
            var f = n["fields"];
            if (f != null && f.Props != null) foreach (var kv in f.Props) nm.Fields[kv.Key] = (kv.Value.AsString ?? "");
            var dc = n["dwg"];
            if (dc != null && dc.Props != null) foreach (var kv in dc.Props) nm.DwgCodes[kv.Key] = (kv.Value.AsString ?? "");
            nm.LevelDefault = Sv(n, "level", "00");
            nm.RevStyle = Sv(n, "rev", "stage+letter");
            // Unknown values are normalised to one of the two allowed choices here, and the same
            // is done for "firstcon" and "statuscode" below.
            nm.Letters = Sv(n, "letters", "own") == "set" ? "set" : "own";
            nm.RevTab = RevTabOf(Sv(n, "revtab", "A"));
            var kd = n["kept"];
            if (kd != null && kd.Props != null) foreach (var kv in kd.Props) nm.Kept[kv.Key] = (kv.Value.AsString ?? "");
            var ty = n["typed"];                             // what an edit made
            if (ty != null && ty.Props != null) foreach (var kv in ty.Props)
            { string tv = (kv.Value.AsString ?? "").Trim(); if (tv.Length > 0) nm.Typed[kv.Key] = tv; }
            nm.ByHand = Sv(n, "byhand", "") == "1";
            var sc = n["stages"];
            if (sc != null && sc.Props != null) foreach (var kv in sc.Props) nm.StageCodes[kv.Key] = (kv.Value.AsString ?? "");
            nm.IssuePattern = Sv(n, "issue", "");
            nm.IssueFirstCon = Sv(n, "firstcon", "numbers") == "letters" ? "letters" : "numbers";
            var isv = n["status"];
            if (isv != null && isv.Props != null) foreach (var kv in isv.Props) nm.IssueStatus[kv.Key] = (kv.Value.AsString ?? "");
            string sco = Sv(n, "statuscode", "");
            nm.IssueCode = sco == "on" || sco == "off" ? sco : "";
            return nm;
        }

        private static List<Seg> Segs(Json.Node arr)
        {
            var r = new List<Seg>();
            if (arr == null || arr.Items == null) return r;
            foreach (var it in arr.Items)
            {
                var s = new Seg();
                // Each segment field missing from the JSON gets its default: kind "text", field
                // "code", scope "set", pad 3, per "plan", and Opt only when "1".
                s.K = Sv(it, "k", "text");
                s.V = Sv(it, "v", "");
                s.F = Sv(it, "f", "code");
                s.Scope = Sv(it, "scope", "set");
                // A fractional pad is truncated by the int cast.
                s.Pad = (int)Dv(it, "pad", 3);
                s.Per = Sv(it, "per", "plan");
                s.Opt = Sv(it, "opt", "") == "1";
                s.From = Sv(it, "from", "");
                r.Add(s);
            }
            return r;
        }

        public static void SaveNaming(Naming nm)
        {
            // A null naming is ignored. Otherwise the whole stored naming is replaced, and the
            // next LoadNaming reads it back marked Saved, with Project Info fields still laid over
            // it.
            if (nm == null) return;
            Db.SetSetting(NmKey, NamingJson(nm, true));       // everything, code included
        }
    }
}
