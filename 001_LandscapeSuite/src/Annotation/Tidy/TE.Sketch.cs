/*
 * Places label tags for anchors in a sketch, using the shared `byId`, `fixedT` and `placed` lists
 * and the `stacks` records. Tags go into shelf columns beyond the crowns, into pockets chosen from
 * every buildable option, or into holes on rings around the anchor's own tree. On a rescue pass,
 * `Outward` first sends each tag that has a recorded way back to `Shelf`, then lays the rest as
 * spots through `LaySpot`, tighter geometry before looser; ids that fail collect in `rest`,
 * `rest2` or an output list. `MakeRoomFor` and `Relocate` can also move placed tags recursively to
 * free a spot, and `Badness` scores a candidate's soft and hard faults.
 */
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    static partial class TE
    {
        internal sealed partial class Sketch
        {
            // A ROW of shelf columns built in the clear ground beyond the
            // crowns, one label per anchor, up to eight to a column.
            // `dir` is "up" or "down" (the row's direction along the
            // screen-vertical line from the anchor); `sx` is the
            // screen-horizontal side.
            void Shelf(List<string> ids, string dir, int sx, List<string> fails, List<Gp[]> pairs = null)
            {
                // With no pairs given the search uses one pair, `GP[0]`; of each pair, the second
                // geometry is searched first and the first is searched under it.
                if (pairs == null) pairs = new List<Gp[]> { GP[0] };
                // Flipping Y lets both directions search upward in positive frame Y; any `dir`
                // other than "up" counts as down.
                int sy = (dir == "up") ? 1 : -1;
                List<Col> cols = new List<Col>();
                double step = 0.1 * D;

                // Frame-to-world mapping; it is its own inverse, the same sign flips turn the
                // anchor into frame space. Example: sx=1, dir "down", world (3,2) gives frame
                // (-3,-2), and toW(-3,-2) returns (3,2).
                Func<double, double, Pt> toW = delegate(double X, double Y)
                {
                    return new Pt(-sx * X, sy * Y);
                };

                foreach (string id in ids)
                {
                    c.Check();
                    // An id placed earlier, or repeated in `ids`, gets no second tag.
                    if (IsPlaced(id)) continue;
                    SkT t = byId[id];
                    Anc a = t.Anchor;
                    double X0 = -sx * a.X, Y0 = sy * a.Y;
                    Mass m0 = MassOf(a);
                    // `bot` is the frame height the label must clear: one R past the anchor,
                    // raised to the top of every crown in the anchor's mass whose centre is closer
                    // sideways than R plus its radius.
                    double bot = Y0 + R;
                    if (m0 != null)
                    {
                        foreach (Crown cw in m0.Plants)
                        {
                            double dy = Math.Abs(-sx * cw.X - X0);
                            if (dy < R + cw.R) bot = Math.Max(bot, sy * cw.Y + cw.R);
                        }
                    }
                    else
                    {
                        double d = Math.Abs(0.0);
                        if (d < R + a.R) bot = Math.Max(bot, Y0 + a.R);
                    }
                    // The lowest label centre tried: clear line plus gap plus half a label height.
                    // Example: bot=5, g=1, H=2 gives y0=7.
                    double y0 = bot + g + H / 2;
                    // The snapshot is rebuilt for each id, so tags placed for earlier ids in this
                    // call already count as obstacles.
                    List<SkT> others = new List<SkT>(fixedT);
                    others.AddRange(placed);
                    // Gap leans are only computed off plants; the `Leans0` set is always appended
                    // after them.
                    List<double> LN = offPlants
                        ? GapLeans(a, X0, Y0, m0, toW) : new List<double>();
                    LN.AddRange(Leans0);

                    Func<Gp, double, Sketch.Low> fit = delegate(Gp gp, double top)
                    {
                        // In range mode the search never rises above the anchor's radius plus cap
                        // plus tolerance.
                        if (c.Range) top = Math.Min(top, Y0 + a.R + c.Cap + RTol(c));
                        // Heights climb in 0.1·D steps, so the lowest height that clears wins; at
                        // each height existing columns are tried before a new one.
                        for (double y = y0; y <= top; y += step)
                        {
                            foreach (Col col in cols)
                            {
                                // A column holds at most eight labels.
                                if (col.St.N >= 8) continue;
                                // Columns whose frame X lies more than 8·D below the anchor's are
                                // skipped; this test never rejects columns with larger X.
                                if (X0 - col.Xc > 8 * D) continue;
                                foreach (double lean in LN)
                                {
                                    SkT nt = ShelfTag(t, X0, Y0, y, col.Xc, toW, sx, dir,
                                        col.Idx, lean);
                                    if (nt == null) continue;
                                    if (Clear(nt, others, null, gp)) return new Sketch.Low { Nt = nt, Y = y, C = col, Gp = gp };
                                }
                            }
                            // A fresh column begins under the anchor the row
                            // serves, so its label still reads below THAT
                            // plant's own crown.
                            foreach (double lean in LN)
                                for (int k = 0; k <= 8; k++)
                                {
                                    // The column base drifts sideways by half the lean times the
                                    // height above the anchor. Example: lean 0.2, y−Y0=10 gives nx
                                    // = X0+1.
                                    double nx = X0 + lean * (y - Y0) * 0.5;
                                    // The label sits one leader length plus half its width below
                                    // nx in frame X, then k half-D steps further, up to 4·D more
                                    // at k=8.
                                    double x2 = nx - L - W / 2 - k * 0.5 * D;
                                    SkT nt2 = ShelfTag(t, X0, Y0, y, x2, toW, sx, dir,
                                        stacks.Count, lean);
                                    if (nt2 == null) continue;
                                    if (Clear(nt2, others, null, gp)) return new Sketch.Low { Nt = nt2, Y = y, C = null, Gp = gp };
                                }
                        }
                        return null;
                    };

                    // First geometry whose shelf fits this anchor; the looser
                    // one's height bounds the tighter one's search.
                    Sketch.Low best = null;
                    // Pairs are tried in order only until one gives any fit.
                    for (int k0 = 0; k0 < pairs.Count && best == null; k0++)
                    {
                        // The looser geometry searches up to 30·D above y0; the tighter one then
                        // searches only up to 1.5·D above the looser result and falls back to it.
                        // Example: low.Y=12 bounds the tighter search at 12+1.5·D.
                        Sketch.Low low = fit(pairs[k0][1], y0 + 30 * D);
                        best = fit(pairs[k0][0],
                            low != null ? low.Y + 1.5 * D : y0 + 30 * D) ?? low;
                    }
                    // The hole fallback runs only in range mode.
                    if (best == null && c.Range)
                    {
                        // No usable ground beyond the crown on this side: try
                        // a hole beside the anchor's own tree.
                        SkT hole = offPlants
                            ? (HoleFor(t, HoleAiry, 4 * D) ?? HoleFor(t, HoleT, 4 * D)
                                ?? HoleFor(t, HoleLoose, 6 * D))
                            : HoleFor(t, HoleLoose, 6 * D);
                        if (hole != null)
                        {
                            // A hole tag gets no stack record and joins no column.
                            placed.Add(hole);
                            continue;
                        }
                    }
                    // Ids with no shelf and no hole are handed back through `fails`.
                    if (best == null) { fails.Add(id); continue; }
                    if (CrossMark(best.Gp)) best.Nt.Cross = true;
                    if (best.C != null)
                    {
                        // Joining a column: the tag takes the column's stack index and the
                        // column's count grows; a tight fit marks the whole column packed.
                        best.Nt.Stack = best.C.Idx;
                        placed.Add(best.Nt);
                        best.C.St.Ids.Add(id); best.C.St.N++;
                        if (best.Gp.Name == "tight") best.C.St.Packed = true;
                    }
                    else
                    {
                        // A new column records its frame X from the placed label's world X, so
                        // later anchors compare against it in the same frame as X0.
                        int ix = stacks.Count;
                        StackRec st = new StackRec { Dir = dir, Side = sx, N = 1,
                            Packed = (best.Gp.Name == "tight"), GpName = best.Gp.Name,
                            Shelf = true };
                        st.Ids.Add(id);
                        stacks.Add(st);
                        best.Nt.Stack = ix;
                        placed.Add(best.Nt);
                        cols.Add(new Col { Xc = -sx * best.Nt.X, Idx = ix, St = st });
                    }
                }
            }

            // Every way a pocket can be built, cheapest first, ALL of them.
            List<Built> OptionList(List<SkT> ts, Gp gp, double reach, string only)
            {
                // Steps run 0, 0.5·D, … up to `reach`, with a 1e-9 slack against float drift.
                // Example: reach 2·D gives five steps.
                List<double> steps = new List<double>();
                for (double s = 0; s <= reach + 1e-9; s += 0.5 * D) steps.Add(s);
                List<Pocket> cands = new List<Pocket>();
                foreach (string dir in new string[] { "up", "down" })
                    if (only == null || only == dir)
                        foreach (int sd in new int[] { -1, 1 })
                        {
                            // Each vertical direction and side adds four column offsets plus one
                            // comb per step, and each sideways direction five shifts per step;
                            // with no `only`, that is 30 pockets per step, e.g. 37 steps give
                            // 1110.
                            foreach (int off in new int[] { 0, 1, 2, 3 })
                                foreach (double st in steps)
                                    cands.Add(new Pocket { Dir = dir, Side = sd,
                                        Shape = "col", Off = off * D, Step = st });
                            foreach (double st in steps)
                                cands.Add(new Pocket { Dir = dir, Side = sd,
                                    Shape = "comb", Off = 0, Step = st });
                        }
                // Sideways, shifted along the other axis.
                foreach (string dir in new string[] { "left", "right" })
                    if (only == null || only == dir)
                        foreach (int sh in new int[] { 0, -1, 1, -2, 2 })
                            foreach (double st in steps)
                                cands.Add(new Pocket { Dir = dir,
                                    Side = (dir == "right") ? 1 : -1,
                                    Shape = "col", Shift = sh * D, Step = st });
                List<Built> bs = new List<Built>();
                foreach (Pocket p in cands)
                {
                    // Pockets that `Build` rejects with null are dropped.
                    Built nb = Build(ts, p, gp, false);
                    if (nb != null) bs.Add(nb);
                }
                // The stable sort keeps enumeration order among equal costs, so on ties vertical
                // pockets and smaller offsets and steps come first.
                G.StableSort(bs, delegate(Built a, Built b) { return a.Cost.CompareTo(b.Cost); });
                return bs;
            }

            // Whether every tag of a built pocket clears the plan and the
            // pocket's own tags. ALL the tags first, commit after: a
            // half-built stack must be able to give way intact.
            bool Take(Built r, Gp gp)
            {
                List<SkT> others = new List<SkT>(fixedT);
                others.AddRange(placed);
                // `here` collects the pocket's own accepted tags, so each tag is also checked
                // against the ones before it; nothing enters `placed`, so a failed pocket leaves
                // all state unchanged.
                List<SkT> here = new List<SkT>();
                foreach (SkT nt in r.Tags)
                {
                    if (!Clear(nt, others, here, gp)) return false;
                    here.Add(nt);
                }
                return true;
            }

            /// <summary>
            /// Commits a pocket that `Take` accepted at the same geometry: one stack record whose
            /// index is `stacks.Count` before the add, shared by every tag.
            /// </summary>
            void CommitStack(Built r, Gp gp)
            {
                int ix = stacks.Count;
                StackRec rec = new StackRec
                {
                    Dir = r.P.Dir, Side = r.P.Side, N = r.Tags.Count,
                    Packed = (gp.Name == "tight"), GpName = gp.Name
                };
                foreach (SkT nt in r.Tags)
                {
                    nt.Stack = ix;
                    if (CrossMark(gp)) nt.Cross = true;
                    placed.Add(nt);
                    rec.Ids.Add(nt.Id);
                }
                stacks.Add(rec);
            }

            // One spot's tags as one built pocket, the cheapest that takes;
            // else split in halves, down to single tags. Pass `only` to
            // search one traffic direction's options alone.
            void LaySpot(List<string> ids, Gp gp, double reach, List<string> outp, string only)
            {
                c.Check();
                List<SkT> ts = ids.ConvertAll(delegate(string id) { return byId[id]; });
                List<Built> opts = OptionList(ts, gp, reach, only);
                // Options come cheapest first, so the first one `Take` accepts is the cheapest
                // that clears.
                foreach (Built r in opts)
                    if (Take(r, gp)) { CommitStack(r, gp); return; }
                // Nothing took the whole group: split.
                if (ids.Count > 1)
                {
                    // The first half takes the extra id. Example: 5 ids split 3 and 2; each half
                    // rebuilds its own option list, and only single ids that still fail reach
                    // `outp`.
                    int half = (ids.Count + 1) / 2;
                    LaySpot(ids.GetRange(0, half), gp, reach, outp, only);
                    LaySpot(ids.GetRange(half, ids.Count - half), gp, reach, outp, only);
                    return;
                }
                outp.Add(ids[0]);
            }

            // The not-yet-placed ids, once each, grouped by anchors lying
            // close to one another.
            List<List<string>> SpotsOf(List<string> ids0)
            {
                // Ids already in `placed` are left out, and duplicates in `ids0` are kept once, in
                // first-seen order.
                HashSet<string> got = new HashSet<string>(StringComparer.Ordinal);
                foreach (SkT q in placed) got.Add(q.Id);
                List<string> take = new List<string>();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string id in ids0)
                    if (seen.Add(id) && !got.Contains(id)) take.Add(id);
                // Any two anchors closer than 1.6·D are linked; `LinkComponents` forms the groups.
                List<List<string>> comps = LinkComponents(take,
                    (a, b) => { Anc p = byId[a].Anchor, q = byId[b].Anchor;
                        return G.Dist(p.X, p.Y, q.X, q.Y) < 1.6 * D; });
                List<List<string>> spots = new List<List<string>>();
                foreach (List<string> comp in comps)
                {
                    List<string> spot = new List<string>(comp);
                    double wx = 0, wy = 0;
                    {
                        // Long axis in SCREEN space.
                        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity,
                               minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
                        // The anchors' bounding box in screen space picks the axis to sort along;
                        // on a tie X is used.
                        foreach (string q in spot) { Anc z = byId[q].Anchor; minX = Math.Min(minX, z.X); maxX = Math.Max(maxX, z.X); minY = Math.Min(minY, z.Y); maxY = Math.Max(maxY, z.Y); }
                        wx = maxX - minX; wy = maxY - minY;
                    }
                    G.StableSort(spot, delegate(string a, string b)
                    { return (wx >= wy) ? byId[a].Anchor.X.CompareTo(byId[b].Anchor.X) : byId[a].Anchor.Y.CompareTo(byId[b].Anchor.Y); });
                    // At most six tags to a spot, cut in even runs along the
                    // long axis.
                    int n = (spot.Count + 5) / 6;
                    for (int i = 0; i < n; i++)
                    {
                        int lo = (int)Math.Round((double)(i * spot.Count) / n, MidpointRounding.AwayFromZero);
                        int hi = (int)Math.Round((double)((i + 1) * spot.Count) / n, MidpointRounding.AwayFromZero);
                        spots.Add(spot.GetRange(lo, hi - lo));
                    }
                }
                return spots;
            }

            void Holes(List<string> ids, Gp hg, List<string> outp, double reach = 0)
            {
                // No reach given: 4·D.
                if (reach <= 0) reach = 4 * D;
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string id in ids)
                {
                    c.Check();
                    // A duplicate id would otherwise be placed twice.
                    if (!seen.Add(id)) continue;
                    if (IsPlaced(id)) continue;
                    SkT nt = HoleFor(byId[id], hg, reach);
                    // Found holes go straight into `placed`, so later ids in the loop must clear
                    // them; the rest go to `outp`.
                    if (nt != null) placed.Add(nt); else outp.Add(id);
                }
            }

            // The first spot in clear ground around the tag's own tree,
            // nearest ring first, that clears everything at `hg`.
            SkT HoleFor(SkT t, Gp hg, double reach)
            {
                Anc a = t.Anchor;
                List<SkT> others = new List<SkT>(fixedT);
                others.AddRange(placed);
                // In range mode the first ring is at least 0.6·D and at least the anchor's radius
                // plus `LFrom`.
                double rMin = c.Range ? Math.Max(0.6 * D, a.R + c.LFrom) : 0.6 * D;
                // In range mode the outer ring is the anchor's radius plus cap, and `reach` is not
                // used.
                double rMax = c.Range ? a.R + c.Cap : reach;
                // Radius is the outer loop, so every angle and both leader lengths on a nearer
                // ring are tried before the next ring 0.2·D out.
                for (double r = rMin; r <= rMax + 1e-9; r += 0.2 * D)
                    for (int k = 0; k < 32; k++)
                        foreach (double L in new double[] { this.L, MinLand })
                        {
                            // π/16 steps, once round.
                            double an = k * Math.PI / 16;
                            Pt o = new Pt(a.X + Math.Cos(an) * r, a.Y + Math.Sin(an) * r);
                            // Angles on the right half put the label to the right of the bend, the
                            // others to the left.
                            int side = (Math.Cos(an) >= 0) ? 1 : -1;
                            // The leader runs from the label's edge to the bend point on the ring,
                            // then to the anchor.
                            SkT nt = new SkT { Id = t.Id, Code = t.Code,
                                X = o.X + side * (L + W / 2), Y = o.Y,
                                Leader = new List<Pt> { new Pt(o.X + side * L, o.Y), o, new Pt(a.X, a.Y) },
                                Bend = o, Side = side, Anchor = a, Hole = true, Src = t.Src, Changed = true };
                            if (Clear(nt, others, null, hg)) return nt;
                        }
                return null;
            }

            // The tags still left: on a rescue pass (`reshelf`) each tag with
            // a recorded way goes back onto a shelf first; the rest are laid
            // as pockets at the pair's tighter geometry, and what fails there
            // at its looser one with the longer reach.
            void Outward(Gp[] pair, bool reshelf)
            {
                // Ways BEFORE spots.
                if (reshelf)
                {
                    // Ids with a recorded way are grouped by direction and side, keeping each
                    // group's first-seen order; the rest go to `left`.
                    Dictionary<string, List<string>> byWay = new Dictionary<string, List<string>>();
                    List<string> order = new List<string>();
                    List<string> left = new List<string>();
                    foreach (string id in rest)
                    {
                        Way w;
                        if (!wayOf.TryGetValue(id, out w)) { left.Add(id); continue; }
                        string k = w.Dir + "|" + w.Sx;
                        List<string> lst;
                        if (!byWay.TryGetValue(k, out lst)) { lst = new List<string>(); byWay[k] = lst; order.Add(k); }
                        lst.Add(id);
                    }
                    foreach (string k in order)
                    {
                        string[] p = k.Split('|');
                        List<string> lst = byWay[k];
                        // Within a group the ids go in the order of their way's `I`.
                        G.StableSort(lst, delegate(string a, string b) { return wayOf[a].I.CompareTo(wayOf[b].I); });
                        // Each group is shelved with only the current pair; its failures join
                        // `left`, which then becomes `rest`.
                        Shelf(lst, p[0], int.Parse(p[1]), left, new List<Gp[]> { pair });
                    }
                    rest = left;
                }
                // Spots are first laid at the pair's first geometry with 18·D reach, failures
                // collecting in `rest2`.
                foreach (List<string> spot in SpotsOf(rest))
                    LaySpot(spot, pair[0], 18 * D, rest2, null);
                // `rest` is emptied only after its spots were computed, and then refills with what
                // fails the second geometry at 24·D reach; `rest2` is emptied for the next pass.
                rest = new List<string>();
                foreach (List<string> spot in SpotsOf(rest2))
                    LaySpot(spot, pair[1], 24 * D, rest, null);
                rest2 = new List<string>();
            }

            List<string> LineUp(List<string> ids, bool byY, int sign,
                List<string> wayOut)
            {
                List<string> keep = new List<string>();
                List<string> wayFar = new List<string>();
                List<string> sorted = new List<string>(ids);
                // Orders anchors along one axis; with sign 1, larger coordinates come first.
                // Example: byY, a.Y=2, b.Y=5 gives 3.CompareTo(0)=1, so b sorts before a.
                G.StableSort(sorted, delegate(string a, string b)
                {
                    Anc pa = byId[a].Anchor, pb = byId[b].Anchor;
                    return (sign * ((byY ? pb.Y : pb.X)
                        - (byY ? pa.Y : pa.X))).CompareTo(0.0);
                });
                foreach (string id in sorted)
                {
                    Anc a = byId[id].Anchor;
                    // An id is kept unless a kept one lies within 0.3·D of it on the other axis;
                    // such ids are appended to `wayOut` in sorted order, and the kept list is
                    // returned.
                    if (keep.Exists(delegate(string b)
                    {
                        Anc pb = byId[b].Anchor;
                        return Math.Abs((byY ? pb.X : pb.Y)
                            - (byY ? a.X : a.Y)) < 0.3 * D;
                    })) wayFar.Add(id); else keep.Add(id);
                }
                wayOut.AddRange(wayFar);
                return keep;
            }

            /// <summary>
            /// Same score as the three-argument overload, with the hard part discarded.
            /// </summary>
            int Badness(SkT nt, List<SkT> others)
            {
                int clash;
                return Badness(nt, others, out clash);
            }

            // The source tag's anchor, moved to where the sketch's tag points.
            static Anc ArrowOf(SkT t, TTag s0)
            {
                Anc a = t.Anchor, b = s0.Anchor;
                // With either anchor null, or both at the same point, the source anchor is
                // returned as it is, null included; otherwise a new anchor at the sketch tag's
                // position with the source's other fields.
                if (a == null || b == null || (a.X == b.X && a.Y == b.Y)) return b;
                return new Anc { X = a.X, Y = a.Y, R = b.R, Id = b.Id, Depth = b.Depth, Under = b.Under };
            }

            // An AREA target's arrow arms on the target's own ring points:
            // the nearest one at least the leader floor away from the bend,
            // else the nearest at all; a bent leader is skipped where bends
            // are not allowed.
            void Rearm(SkT nt)
            {
                Tgt tg = nt.Src != null ? nt.Src.Target : null;
                // Only tags of area targets with a bent leader of at least three points are
                // re-aimed.
                if (tg == null || tg.Kind != "area" || nt.Anchor == null || nt.Leader == null || nt.Leader.Count < 3) return;
                // The second-to-last point is the bend and the last is the anchor end.
                Pt bend = nt.Leader[nt.Leader.Count - 2];
                double floor = c.Range ? c.LFrom : 0;
                bool never = NeverBend(c);
                Pt start = nt.Leader[0];
                // The side comes from where the leader starts relative to the bend; a vertical
                // first segment falls back to the tag's side, or 1.
                int side = Math.Abs(start.X - bend.X) > 1e-12
                    ? (start.X > bend.X ? 1 : -1)
                    : (nt.Side != 0 ? nt.Side : 1);
                Anc best = null, nearest = null;
                double bestD = double.PositiveInfinity, nearD = double.PositiveInfinity;
                foreach (List<Anc> ring in new List<Anc>[] { tg.Anchors, tg.EdgeAnchors })
                {
                    if (ring == null) continue;
                    foreach (Anc q in ring)
                    {
                        if (never && Bent(c, new Pt(q.X, q.Y), bend, side)) continue;
                        double d = G.Dist(q.X, q.Y, bend.X, bend.Y);
                        if (d < nearD) { nearD = d; nearest = q; }
                        // `best` is the nearest ring point at least the floor away; `nearest`
                        // ignores the floor and is used when nothing meets it.
                        if (d >= floor - 1e-9 && d < bestD) { bestD = d; best = q; }
                    }
                }
                Anc m = best ?? nearest;
                // Nothing changes when no ring point qualifies or the choice is the current
                // anchor.
                if (m == null || (m.X == nt.Anchor.X && m.Y == nt.Anchor.Y)) return;
                nt.Anchor = m;
                nt.Leader[nt.Leader.Count - 1] = new Pt(m.X, m.Y);
                // The tag's `BB` is set to null once the leader end moves.
                nt.BB = null;
            }

            // Up to `most` candidate spots around a tag's anchor, ring by
            // ring outward, each ring swept round.
            List<SkT> SpotsNear(SkT t, int most)
            {
                Anc a = t.Anchor;
                List<SkT> outp = new List<SkT>();
                if (a == null) return outp;
                double rMin = c.Range ? a.R + c.LFrom : 0.6 * D;
                double rMax = c.Range ? a.R + Math.Max(offPlants ? 2.0 : 1.0, capMul) * c.Cap : 6 * D;
                // Ring spacing for the non-range case. Example: most=80 makes the divisor 1.5, so
                // 0.6·D to 6·D gives rings at 0.6·D and 4.2·D when StackShare·D is smaller than
                // 3.6·D.
                double dr = Math.Max(StackShare * D, (rMax - rMin) / Math.Max(1.0, most / 32.0 - 1.0));
                List<double> rings = new List<double>();
                if (c.Range)
                {
                    List<double> reaches = RangeReaches(c);
                    reaches.Sort();
                    foreach (double n in reaches) rings.Add(a.R + n);
                    TidyLadder lad = c.O != null ? c.O.Ladder : null;
                    double beyond = Math.Max(1e-9, (c.Cap - c.LFrom)
                        / Math.Max(1, lad != null && lad.Tries > 0 ? lad.Tries : 4));
                    // In range mode rings sit at each configured reach, then beyond the cap in
                    // steps of the cap span over the ladder's tries, four by default, up to
                    // `rMax`.
                    for (double rr = a.R + c.Cap + beyond; rr <= rMax + 1e-9; rr += beyond) rings.Add(rr);
                }
                else
                {
                    for (double rr = rMin; rr <= rMax + 1e-9; rr += dr) rings.Add(rr);
                }
                List<double> degs = c.Range ? SweepDegs(c) : null;
                int nDir = degs != null ? degs.Count : 16;
                foreach (double r in rings)
                    for (int k = 0; k < nDir && outp.Count < most; k++)
                        foreach (double len in new double[] { L, MinLand })
                        {
                            // Directions are the configured sweep degrees, or 16 directions π/8
                            // apart.
                            double an = degs != null ? degs[k] * Math.PI / 180 : k * Math.PI / 8;
                            Pt o = new Pt(a.X + Math.Cos(an) * r, a.Y + Math.Sin(an) * r);
                            int side = (Math.Cos(an) >= 0) ? 1 : -1;
                            outp.Add(new SkT { Id = t.Id, Code = t.Code,
                                X = o.X + side * (len + W / 2), Y = o.Y,
                                Leader = new List<Pt> { new Pt(o.X + side * len, o.Y), o, new Pt(a.X, a.Y) },
                                Bend = o, Side = side, Anchor = a, Src = t.Src, Changed = true,
                                Stack = -1, Hole = true });
                        }
                return outp;
            }

            double DepthIn(Anc a)
            {
                Mass m = MassOf(a);
                // Zero when the anchor has no mass or the hull has under three points.
                if (m == null || m.Hull == null || m.Hull.Length < 3) return 0;
                double g = double.PositiveInfinity;
                for (int i = 0; i < m.Hull.Length; i++)
                    g = Math.Min(g, G.SegDist(a.X, a.Y, m.Hull[i],
                        m.Hull[(i + 1) % m.Hull.Length]));
                return double.IsInfinity(g) ? 0 : g;
            }

            // Free-standing, anchored, and not kept from the source.
            static bool Movable(SkT u)
            {
                // A tag in a stack has a non-negative `Stack` and so is never moved here.
                return u.Anchor != null && u.Stack < 0 && (u.Src == null || !u.Src.Kept);
            }

            // The tags that keep `nt` from clearing; null when there are
            // more than `most`.
            List<SkT> BlockersOf(SkT nt, List<SkT> among, Gp gp, int most)
            {
                List<SkT> bl = new List<SkT>();
                foreach (SkT u in among)
                {
                    // A tag with the same id is skipped, so a candidate never counts its own
                    // earlier placement.
                    if (u.Id == nt.Id) continue;
                    // Each tag is tested alone, so the list holds exactly the single tags that
                    // clash.
                    if (Clear(nt, new List<SkT> { u }, null, gp)) continue;
                    bl.Add(u);
                    // Returns null once more than `most` blockers are found; an empty list means
                    // `nt` clears all of `among`.
                    if (bl.Count > most) return null;
                }
                return bl;
            }

            // A spot for `who` among `rest`: a free one if any, else one whose
            // few blockers can themselves be moved, `depth` levels down.
            // On success `rest` and `moves` hold the new layout.
            bool Relocate(SkT who, List<SkT> rest, int depth, HashSet<string> busy,
                List<KeyValuePair<SkT, SkT>> moves, Gp gp, int n)
            {
                c.Check();
                List<SkT> spots = SpotsNear(who, n);
                foreach (SkT s in spots)
                {
                    // `Rearm` changes the candidate in place before it is tested.
                    Rearm(s);
                    if (Clear(s, rest, null, gp))
                    {
                        moves.Add(new KeyValuePair<SkT, SkT>(who, s));
                        rest.Add(s);
                        return true;
                    }
                }
                if (depth <= 0) return false;
                int tried = 0;
                foreach (SkT s in spots)
                {
                    // At most max(8, n/2) spots are tried for displacement.
                    if (++tried > Math.Max(8, n / 2)) break;
                    // Only spots that clear the drawing with no tags present are worth freeing.
                    if (!Clear(s, new List<SkT>(), null, gp)) continue;
                    List<SkT> bl = BlockersOf(s, rest, gp, 2);
                    if (bl == null || bl.Count == 0) continue;
                    // Blockers that are stacked, kept, or already moving in this branch stop the
                    // attempt, which also keeps the recursion from cycling.
                    if (bl.Exists(delegate(SkT x) { return !Movable(x) || busy.Contains(x.Id); })) continue;
                    // The trial layout drops the blockers and holds the new spot, so blockers are
                    // relocated around it.
                    List<SkT> kept = rest.FindAll(delegate(SkT x) { return !bl.Contains(x); });
                    kept.Add(s);
                    HashSet<string> busy2 = new HashSet<string>(busy, StringComparer.Ordinal);
                    busy2.Add(who.Id);
                    foreach (SkT u in bl) busy2.Add(u.Id);
                    List<KeyValuePair<SkT, SkT>> sub = new List<KeyValuePair<SkT, SkT>>();
                    bool ok = true;
                    foreach (SkT u in bl)
                        if (!Relocate(u, kept, depth - 1, busy2, sub, gp, Math.Max(12, n / 2))) { ok = false; break; }
                    if (!ok) continue;
                    // Only a complete branch replaces the caller's `rest`; `moves` gets this tag's
                    // move first, then the blockers'.
                    rest.Clear();
                    rest.AddRange(kept);
                    moves.Add(new KeyValuePair<SkT, SkT>(who, s));
                    moves.AddRange(sub);
                    return true;
                }
                return false;
            }

            bool MakeRoomFor(SkT t)
            {
                if (PastRescue()) return false;
                List<KeyValuePair<SkT, SkT>> moves = null;
                // One geometry, chosen by whether the tags are off plants.
                foreach (Gp gp in offPlants ? new Gp[] { Tight } : new Gp[] { TightLoose })
                {
                    List<SkT> all = new List<SkT>(fixedT);
                    all.AddRange(placed);
                    List<KeyValuePair<SkT, SkT>> got = new List<KeyValuePair<SkT, SkT>>();
                    // Three levels deep with 80 spots; `t` starts busy so it is never chosen as a
                    // blocker.
                    if (Relocate(t, all, 3, new HashSet<string>(StringComparer.Ordinal) { t.Id }, got, gp, 80))
                    {
                        moves = got;
                        break;
                    }
                }
                if (moves == null) return false;
                foreach (KeyValuePair<SkT, SkT> mv in moves)
                {
                    // Each moved tag leaves `fixedT` and `placed` and its new spot joins `placed`;
                    // `t` itself is in neither list, so only its new spot is added.
                    fixedT.Remove(mv.Key);
                    placed.Remove(mv.Key);
                    placed.Add(mv.Value);
                }
                return true;
            }

            // Soft faults (crown, plants, cover, breaks) plus hard clashes
            // with the drawing and the other tags; `clash` is the hard part.
            int Badness(SkT nt, List<SkT> others, out int clash)
            {
                // `Rearm` runs first, so the tag's anchor and leader may change while it is
                // scored.
                Rearm(nt);
                bool onCrown = OnCrown(nt, 0);
                int soft = (onCrown ? 1 : 0) + ((offPlants && TouchesPlants(nt, 0, 0)) ? 1 : 0);
                double cov = MostCovered(c, BubOf(nt), nt.Id);
                // Coverage costs a point per started twentieth. Example: cov 0.12 gives ceil(2.4)
                // = 3.
                if (cov > 0) soft += (int)Math.Ceiling(cov * 20);
                soft += 10 * Breaks(nt);
                int hard = 0;
                // Overlapping a crown deeper than a 0.05·D margin, or coverage above 0.15, each
                // adds `StackMin` to the hard part.
                if (OnCrown(nt, -0.05 * D)) hard += StackMin;
                if (cov > 0.150000001) hard += StackMin;
                if (!ClearOfDrawing(nt, Detect)) hard++;
                BoxD box = Box(nt, 0);
                foreach (SkT h in others)
                {
                    if (h.Id == nt.Id) continue;
                    // A bubble gap failure at zero costs 100; failing only at 0.98 of the bubble
                    // gap costs 40.
                    if (BubGap(nt, h, 0)) hard += 100;
                    else if (BubGap(nt, h, 0.98 * c.BGap)) hard += 40;
                    if (Meet(nt, h)) hard++;
                    BoxD hb = Box(h, 0);
                    // Each leader crossing the other tag's box adds at most one, in each
                    // direction.
                    for (int j = 0; j + 1 < nt.Leader.Count; j++)
                        if (SegBox(nt.Leader[j], nt.Leader[j + 1], hb)) { hard++; break; }
                    for (int k = 0; k + 1 < h.Leader.Count; k++)
                        if (SegBox(h.Leader[k], h.Leader[k + 1], box)) { hard++; break; }
                }
                clash = hard;
                return hard + soft;
            }

            void Dbg(string stage)
            {
                // Without a hook this is a no-op; the hook gets the live lists.
                Action<string, List<SkT>, List<SkT>> f = LandscapeSuite.Core.TestSeam.SketchStage;
                if (f == null) return;
                // Any exception from the hook is swallowed, so it cannot stop the pass.
                try { f(stage, fixedT, placed); } catch { /* never the pass */ }
            }
        }
    }
}
