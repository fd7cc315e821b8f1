/*
 * Lays out crowded plant tags for one sketch pass and declares the helper types that placement and
 * scoring use. Run wraps each base tag in an SkT item and keeps tags that pass every clearance
 * test where they are. It sends the rest through rows, shelves, side spots, holes and outward
 * passes in a fixed order, then runs a least-bad search for whatever is still unplaced, and
 * finally turns every item back into a TTag. The stages share state held on Sketch (byId, fixedT,
 * placed, rest, wayOf, stacks, capMul, rescuing), so later stages see what earlier ones placed.
 * RedSnap keeps a grid over tag and bubble boxes that Follow brings up to date, and ScoreKeep
 * records context settings so Fits can tell when a cached score no longer applies.
 */
using System;

using System.IO;

using System.Collections;

using System.Collections.Generic;

using System.Collections.Concurrent;


using System.Linq;


using System.Windows;

using System.Windows.Controls;

using System.Windows.Input;

using System.Windows.Threading;



using System.Windows.Interop;


using System.Xml.Linq;

using Autodesk.AutoCAD.EditorInput;

using Microsoft.Data.Sqlite;

using Database = Autodesk.AutoCAD.DatabaseServices.Database;

using Point = System.Windows.Point;

using Image = System.Windows.Controls.Image;

using DatabaseServices = Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Annotation.Tidy
{
    internal static partial class TE
    {
        // -------------------------------------------------------------------------------------
        // The sketch. One per pass; everything that has to know where things stand asks it.
        // -------------------------------------------------------------------------------------
        internal sealed partial class Sketch
        {
            /// <summary>
            /// Besides the tag list, nStacks counts stacks holding at least two tags, nCrowded is
            /// the size of the crowded set, and nLeft counts the leftover tags whose least-bad spot
            /// still had a nonzero blocking count.
            /// </summary>
            public List<TTag> Run(List<TTag> baseTags, out int nStacks, out int nCrowded, out int nLeft)
            {
                var items = new List<SkT>();
                foreach (var kept in baseTags)
                {
                    // The leader list is copied into a new list, so stages that edit an item's
                    // leader do not change the source tag's list. An anchor is kept only for tags
                    // that are not Kept and whose target kind is block or area. Items with a null
                    // anchor never count as crowded and are never tried.
                    var it = new SkT
                    {
                        Id = kept.Id, Code = kept.Code, X = kept.X, Y = kept.Y,
                        Leader = new List<Pt>(kept.Leader), Bend = kept.Bend, Side = kept.Side,
                        Anchor = (!kept.Kept && (kept.Target.Kind == "block" || kept.Target.Kind == "area")) ? kept.Anchor : null,
                        Src = kept
                    };
                    // With duplicate ids both items stay in items, but byId keeps only the later
                    // one.
                    items.Add(it); byId[kept.Id] = it;
                }

                // Area anchors are added to a copy of the crown list, so c.Crowns.L itself is left
                // as it was.
                var ringCopy = new List<Crown>(c.Crowns.L);
                int nArea = 0;
                foreach (var it in items)
                {
                    if (it.Anchor == null || it.Src == null || it.Src.Target == null || it.Src.Target.Kind != "area") continue;
                    var a = it.Anchor;
                    // The area anchor is swapped for a copy with R = 0, so reach radii measured
                    // later from anc.R start at the anchor point itself. Its crown in the copy
                    // gets radius 0.5·D.
                    it.Anchor = new Anc { X = a.X, Y = a.Y, R = 0, Id = it.Id, Depth = a.Depth };
                    ringCopy.Add(new Crown { Id = it.Id, X = a.X, Y = a.Y, R = 0.5 * D });
                    nArea++;
                }
                // Masses are recomputed from the extended copy only when AreaMass is on and at
                // least one area anchor exists. Otherwise ms is left as it was.
                if (AreaMass && nArea > 0) ms = TE.Masses(ringCopy, D);

                // The set answers membership tests, and the parallel list keeps the order in which
                // ids were first marked crowded.
                var crowded = new HashSet<string>(StringComparer.Ordinal);
                var crowdedIds = new List<string>();
                foreach (var it in items)
                {
                    if (it.Anchor == null) continue;
                    // A tag stays where it is only if every test passes: no InAny hit at (X, Y +
                    // c.Dy), leader length not over 25·c.K, not OnCrown, and Clear against all
                    // items. Failing any one of them marks it crowded.
                    if (!InAny(it.X, it.Y + c.Dy) && !(Len(it) > 25 * c.K) && !OnCrown(it, 0) && Clear(it, items, null, Detect)) continue;
                    if (crowded.Add(it.Id)) crowdedIds.Add(it.Id);
                }
                foreach (var Ms in ms)
                {
                    var mine = items.FindAll(t => t.Anchor != null && Ms.Ids.Contains(t.Id));
                    if (mine.Count == 0) continue;
                    // The test uses double division. In a mass of 5 tags, 3 crowded gives 3 ≥ 2.5,
                    // so all 5 become crowded, while 2 crowded gives 2 < 2.5 and nothing changes.
                    // A lone tag joins only if it is already crowded.
                    if (mine.FindAll(t => crowded.Contains(t.Id)).Count >= mine.Count / 2.0)
                        foreach (var t in mine) if (crowded.Add(t.Id)) crowdedIds.Add(t.Id);
                }
                nCrowded = crowded.Count;
                // Tags that are not crowded, including those with no anchor, are fixed and act as
                // obstacles for every later stage.
                fixedT = items.FindAll(t => !crowded.Contains(t.Id));
                Dbg("--- start (crowded " + crowded.Count + ")");
                var tries = crowdedIds.FindAll(id => byId[id].Anchor != null);
                var half = new Dictionary<string, List<string>> { { "up", new List<string>() }, { "down", new List<string>() } };
                var sides = new Dictionary<string, List<string>> { { "left", new List<string>() }, { "right", new List<string>() } };
                foreach (var id in tries)
                {
                    var a = byId[id].Anchor;
                    var m = MassOf(a);
                    // A crowded tag whose anchor has no mass skips the row, shelf and side sorting
                    // and goes straight to rest.
                    if (m == null) { rest.Add(id); continue; }
                    var ex = ExitsOf(a, m);
                    // By the way it is used, ex[0] and ex[1] are the up and down exits and ex[2]
                    // and ex[3] are the left and right ones. With qu = 10, a side exit of 5 gives
                    // 5 < 6 and the tag goes sideways. A side exit of 7 sends it up or down
                    // instead, whichever exit is smaller.
                    double qu = Math.Min(ex[0], ex[1]), qs = Math.Min(ex[2], ex[3]);
                    if (qs < 0.6 * qu) sides[ex[2] <= ex[3] ? "left" : "right"].Add(id);
                    else half[ex[0] <= ex[1] ? "up" : "down"].Add(id);
                }
                // LineUp receives the up half alongside the left side and the down half alongside
                // the right side, and its result replaces each side list.
                sides["left"] = LineUp(sides["left"], false, -1, half["up"]);
                sides["right"] = LineUp(sides["right"], false, +1, half["down"]);
                var thin = tries.FindAll(id => MassOf(byId[id].Anchor) != null);
                // Rows are sought only among tags that have a mass. Each run is keyed 'h' for
                // across or 'v' for upright, as the debug line below counts them.
                var runs = FindRowsIn(thin, 0.35, 2, 5);
                var inRun = new HashSet<string>(StringComparer.Ordinal);
                var rowAway = new List<string>();
                foreach (var rn in runs)
                {
                    foreach (var id in rn.Value) inRun.Add(id);
                    // A whole run is judged against the mass of its first member. Its exits are
                    // summed, and an across run faces whichever way has the smaller total; for
                    // example, up with e1 = 12 and e2 = 20.
                    var rm = MassOf(byId[rn.Value[0]].Anchor); double e1 = 0, e2 = 0;
                    foreach (var id in rn.Value)
                    {
                        var en = ExitsOf(byId[id].Anchor, rm);
                        e1 += en[0]; e2 += en[1];
                    }
                    // Upright runs get null here, which later routes them to SideComb rather than
                    // to a shelf.
                    rowAway.Add(rn.Key == 'h' ? (e1 <= e2 ? "up" : "down") : null);
                }
                // Run members are removed from the half and side lists, so each tag is placed by
                // only one route.
                foreach (var sh in new[] { "up", "down" })
                    half[sh] = half[sh].FindAll(id => !inRun.Contains(id));
                foreach (var sh in new[] { "left", "right" })
                    sides[sh] = sides[sh].FindAll(id => !inRun.Contains(id));
                // When GP has more than two entries, rows climb a five-step ladder: GP[0], then
                // Airy and Tight at grades 1 to 3, then GP[2]. Only row shelves get this order;
                // plain shelves use Shelf's default.
                var order = GP.Count <= 2 ? GP : new List<Gp[]>
                    {
                        GP[0],
                        new[] { Airy.With(1), Tight.With(1) },
                        new[] { Airy.With(2), Tight.With(2) },
                        new[] { Airy.With(3), Tight.With(3) },
                        GP[2]
                    };
                foreach (var sh in new[] { "up", "down" })
                {
                    var mine = new List<string>();
                    for (int i = 0; i < runs.Count; i++) if (rowAway[i] == sh) mine.AddRange(runs[i].Value);
                    if (mine.Count == 0) continue;
                    // Ids are ordered by anchor X and then split. The left part takes the first (n
                    // + 1)/2, and the right part is reversed so index 0 is the rightmost tag. With
                    // five ids x1 to x5, left holds x1, x2, x3 (I = 0 to 2) and right holds x5, x4
                    // (I = 0, 1).
                    G.StableSort(mine, (a, b) => byId[a].Anchor.X.CompareTo(byId[b].Anchor.X));
                    int hk = (mine.Count + 1) / 2;
                    var left = mine.GetRange(0, hk);
                    var right = mine.GetRange(hk, mine.Count - hk); right.Reverse();
                    // wayOf is filled before Shelf runs, recording direction, horizontal sense and
                    // the index counted from each outer end.
                    for (int i = 0; i < left.Count; i++) wayOf[left[i]] = new Way { Dir = sh, Sx = -1, I = i };
                    for (int i = 0; i < right.Count; i++) wayOf[right[i]] = new Way { Dir = sh, Sx = 1, I = i };
                    if (left.Count > 0) Shelf(left, sh, -1, rest, order);
                    if (right.Count > 0) Shelf(right, sh, 1, rest, order);
                }
                for (int i = 0; i < runs.Count; i++)
                    if (rowAway[i] == null)
                        SideComb(runs[i].Value, rest);
                Dbg("rows: " + runs.FindAll(rw => rw.Key == 'h').Count + " across, " + runs.FindAll(rw => rw.Key == 'v').Count + " upright");
                foreach (var sh in new[] { "up", "down" })
                {
                    // The same split as for rows, applied to the tags sent up or down that are not
                    // part of a run.
                    var hh = new List<string>(half[sh]);
                    G.StableSort(hh, (a, b) => byId[a].Anchor.X.CompareTo(byId[b].Anchor.X));
                    int e = (hh.Count + 1) / 2;
                    var left = hh.GetRange(0, e);
                    var right = hh.GetRange(e, hh.Count - e); right.Reverse();
                    for (int i = 0; i < left.Count; i++) wayOf[left[i]] = new Way { Dir = sh, Sx = -1, I = i };
                    for (int i = 0; i < right.Count; i++) wayOf[right[i]] = new Way { Dir = sh, Sx = 1, I = i };
                    if (left.Count > 0) Shelf(left, sh, -1, rest);
                    if (right.Count > 0) Shelf(right, sh, 1, rest);
                }
                Dbg("rows+shelves");
                // Side tags are grouped by SpotsOf, and each group is laid with the first entry of
                // GP[0] and a preferred reach of TodayPref·D.
                foreach (var sh in new[] { "left", "right" })
                    foreach (var spot in SpotsOf(sides[sh]))
                        LaySpot(spot, GP[0][0], TodayPref * D, rest, sh);
                Dbg("layspot");
                // Deepest plant first.
                G.StableSort(rest, (a, b) => DepthIn(byId[b].Anchor).CompareTo(DepthIn(byId[a].Anchor)));
                var lost = new List<string>();
                // With offPlants, leftovers go through a widening cascade: an outward pass with
                // GP[0], then airy holes, then tight holes. In range mode that is followed by a
                // retry at doubled cap. Outward passes at grades 1 to 3 and GP[2] come next, and a
                // final loose hole pass with 6·D feeds lost.
                if (offPlants)
                {
                    Outward(GP[0], false); Dbg("outward0");
                    var rem = rest; rest = new List<string>();
                    // Each Holes pass reads the previous list and fills a freshly created rest, so
                    // the next pass works only on what this one handed on.
                    Holes(rem, HoleAiry, rest, 0.0); Dbg("holes airy");
                    rem = rest; rest = new List<string>();
                    Holes(rem, HoleT, rest, 0.0); Dbg("holes tight");
                    if (rest.Count > 0 && c.Range)
                    {
                        // capMul is raised to 2 only for this retry and set back to 1 before the
                        // graded passes.
                        capMul = 2.0;
                        Outward(GP[0], true);
                        rem = rest; rest = new List<string>(); Holes(rem, HoleAiry, rest, 0.0);
                        rem = rest; rest = new List<string>(); Holes(rem, HoleT, rest, 0.0);
                        capMul = 1.0;
                    }
                    Dbg("plants win");
                    foreach (var k in new[] { 1, 2, 3 })
                        if (rest.Count > 0) Outward(new[] { Airy.With(k), Tight.With(k) }, true);
                    Dbg("with 1-3");
                    if (rest.Count > 0) Outward(GP[2], true);
                    Dbg("gp2");
                    Holes(rest, HoleLoose, lost, 6 * D); Dbg("holes loose");
                }
                else
                {
                    // Without offPlants there is a single outward pass and a loose hole pass
                    // straight into lost, with 0.0 in place of 6·D.
                    Outward(GP[0], false); Holes(rest, HoleLoose, lost, 0.0);
                }

                // Lost tags are also ordered deepest plant first, so the deepest get the first
                // chance at room.
                G.StableSort(lost, (a, b) => DepthIn(byId[b].Anchor).CompareTo(DepthIn(byId[a].Anchor)));
                if (c.O.MakeRoom)
                {
                    var keep = new List<string>();
                    // rescuing is true only while MakeRoomFor runs. Tags already placed by then
                    // are dropped from lost, and those MakeRoomFor cannot help are kept.
                    rescuing = true;
                    foreach (var id in lost)
                        if (!IsPlaced(id) && !MakeRoomFor(byId[id])) keep.Add(id);
                    rescuing = false;
                    lost = keep;
                }
                Dbg("make room");
                if (c.O.KnotRing) lost = RingKnots(lost);
                if (c.O.KnotReach > 1.0)
                {
                    // When ring knots are on, ring placements still marked Left are taken out of
                    // placed and handed back to ReachFurther along with the other lost ids.
                    if (c.O.KnotRing)
                        foreach (var j in placed.FindAll(x => x.Left && x.Dir == "ring"))
                        {
                            placed.Remove(j);
                            lost.Add(j.Id);
                        }
                    lost = ReachFurther(lost, c.O.KnotReach);
                }
                Dbg("tries");

                // The least-bad spot for whatever is still left.
                nLeft = 0;
                foreach (var id in lost)
                {
                    c.Check();
                    if (IsPlaced(id)) continue;
                    var keep = byId[id]; var anc = keep.Anchor;
                    // The pool is rebuilt for each id because fixedT grows by one least-bad tag
                    // per pass, so every later tag is scored against the ones already settled.
                    var pool = new List<SkT>(fixedT); pool.AddRange(placed);
                    // Two scores are kept: badLeft, the blocking count from Badness's out value,
                    // which ranks first, and bad, the total, which only breaks ties.
                    double bad = Badness(keep, pool, out int bl), badLeft = bl;
                    var bestT = keep;
                    var reaches = new List<double>();
                    var lad = c.O != null ? c.O.Ladder : null;
                    if (c.Range)
                    {
                        // In range mode, trial radii are anc.R plus each sorted reach from
                        // RangeReaches, then steps of adv from anc.R + Cap + adv up to anc.R +
                        // 2·Cap.
                        var ks = TE.RangeReaches(c);
                        ks.Sort();
                        foreach (var k in ks) reaches.Add(anc.R + k);
                    }
                    double rmax = c.Range ? anc.R + 2 * c.Cap : 7 * D;
                    // adv spreads the span from LFrom to Cap over the ladder's tries, or over 4
                    // tries when there is no ladder, and is never less than 0.1·D. With Cap = 10,
                    // LFrom = 2 and 4 tries, adv = 2. Outside range mode it is 0.5·D, giving 13
                    // radii from 0.8·D to 6.8·D.
                    double adv = c.Range
                        ? Math.Max(0.1 * D, (c.Cap - c.LFrom) / Math.Max(1, lad != null && lad.Tries > 0 ? lad.Tries : 4))
                        : 0.5 * D;
                    for (double r0 = c.Range ? anc.R + c.Cap + adv : 0.8 * D; r0 <= rmax + 1e-9; r0 += adv) reaches.Add(r0);
                    var degs = c.Range ? TE.SweepDegs(c) : null;
                    int nab = degs != null ? degs.Count : 24;
                    foreach (var r in reaches)
                    {
                        // The search stops as soon as a spot with zero badness is found, or when
                        // TE.Enough reports that time is up.
                        if (bad == 0) break;
                        if (TE.Enough()) break;
                        for (int h = 0; h < nab && bad > 0; h++)
                        {
                            // With no sweep list, 24 angles at h·2π/24 are used, covering the full
                            // circle in 15° steps.
                            double a = degs != null ? degs[h] * Math.PI / 180.0 : (h * 2.0 * Math.PI / nab);
                            var p = new Pt(anc.X + Math.Cos(a) * r, anc.Y + Math.Sin(a) * r);
                            // The label goes on the side the angle faces, L + W/2 beyond the bend.
                            // Its leader runs from the landing end through the bend to the anchor.
                            int s = Math.Cos(a) >= 0 ? 1 : -1;
                            var t = new SkT
                            {
                                Id = keep.Id, Code = keep.Code,
                                X = p.X + s * (L + W / 2), Y = p.Y,
                                Leader = new List<Pt> { new Pt(p.X + s * L, p.Y), p, new Pt(anc.X, anc.Y) },
                                Bend = p, Side = s, Anchor = anc, Src = keep.Src, Changed = true
                            };
                            int tb = Badness(t, pool, out int tbl);
                            // Candidates rejected by Bends are skipped before they can win.
                            if (Bends(t)) continue;
                            // A candidate wins if it blocks fewer items, or blocks the same number
                            // with a lower total badness.
                            if (tbl < badLeft || (tbl == badLeft && tb < bad))
                            {
                                bestT = t; bad = tb; badLeft = tbl;
                            }
                        }
                    }
                    // bl is recomputed for the chosen tag, which may still be the unmoved
                    // original, so the Left flag reflects the spot actually kept.
                    Badness(bestT, pool, out bl);
                    bestT.Stack = -1; bestT.Hole = true;
                    bestT.Outside = Breaks(bestT) > 0;
                    if (offPlants && TouchesPlants(bestT, 0.0)) bestT.Cross = true;
                    if (bl > 0) { bestT.Left = true; nLeft++; }
                    // The chosen tag joins fixedT even when it is still blocked, so the lost tags
                    // that follow treat it as an obstacle.
                    fixedT.Add(bestT);
                }
                Dbg("least-bad");
                nStacks = 0; foreach (var s in stacks) if (s.N >= 2) nStacks++;

                var list = new List<TTag>();
                var all = new List<SkT>(fixedT);
                all.AddRange(placed);
                foreach (var t in all)
                {
                    // An item that was not changed, not put in a hole and not left returns its
                    // original TTag object unchanged.
                    if (!t.Changed && !t.Hole && !t.Left) { list.Add(t.Src); continue; }
                    var src = t.Src;
                    var nt = new TTag
                    {
                        Id = src.Id, Code = src.Code, Qty = src.Qty,
                        X = t.X, Y = t.Y, Leader = t.Leader, Bend = t.Bend, Side = t.Side,
                        Land = G.Dist(t.Leader[0], t.Leader[1]), Anchor = ArrowOf(t, src), Target = src.Target,
                        How = t.Left ? "no room: least-bad spot near its plant"
                            : t.Outside ? "its best spot near its plant, outside Leader Length: no clear spot inside it"
                            : t.Hole ? "a clear gap inside the planting"
                            : "gathered (" + t.Dir + ")",
                        Gathered = t.Stack >= 0, Packed = t.Stack >= 0 && t.Stack < stacks.Count && stacks[t.Stack].Packed,
                        Hole = t.Hole, NoRoom = t.Left,
                        Cross = t.Cross || (offPlants && t.Anchor != null && TouchesPlants(t, 0.0))
                    };
                    list.Add(nt);
                }
                return list;
            }

            private sealed class Low { public SkT Nt; public double Y; public Col C; public Gp Gp; }
        }

        internal sealed class JKeep
        {
            public ConcurrentDictionary<long, JSpot> Spots = new ConcurrentDictionary<long, JSpot>();
            public List<Pt[]> NoBubble;
            public int Count;
            public List<Bub> XB;
            public List<Seg> XS;
        }
        internal sealed class JSpot
        {
            public string Id;
            public double X, Y;
            public Tgt T;
            public double[] L;
            public int Crowns;
            public bool BAll, BCells, SAll, SCells;
            public double Cov;
            /// <summary>
            /// First and PlantsNew start at -1. Next lets one spot link to another.
            /// </summary>
            public int First = -1;
            public int PlantsNew = -1;
            public JSpot Next;
        }

        private sealed class Carry{ public string CrossTag; public int CrossExtra, StackCross, MendsLeft; public bool InSquare, MendCap, InPar;
            public ClockState Clock; public Func<bool> AbortWhen; public int[] Why; public List<Bub> BoxFor; }

        // A grid over the boxes of a list of tags and their bubbles, kept in step with the list.
        private sealed class RedSnap
        {
            public Ctx C;
            public List<TTag> Tags;
            public List<Bub> Bubs;
            public double Pad, Cs;
            public TTag[] T;
            public Bub[] B;
            public List<Pt>[] LRef;
            public Pt[][] LPts;
            public BoxD[] Box;
            public bool[] Big;
            /// <summary>
            /// Seen and Stamp remove duplicates in Near. Each query takes a new stamp, so Seen
            /// never has to be cleared.
            /// </summary>
            public int[] Seen;
            public int Stamp;
            public readonly Dictionary<long, List<int>> Cells = new Dictionary<long, List<int>>();
            public readonly List<int> BigList = new List<int>();

            public void Set(int j)
            {
                var tag = Tags[j]; var bub = Bubs[j];
                T[j] = tag; B[j] = bub;
                LRef[j] = tag != null ? tag.Leader : null;
                // The leader points are copied into an array so Follow can notice points that were
                // edited in place within the same list.
                LPts[j] = LRef[j] != null ? LRef[j].ToArray() : null;
                double x0, y0, x1, y1;
                if (bub != null) bub.Box(out x0, out y0, out x1, out y1);
                else x0 = y0 = x1 = y1 = double.NaN;
                var lead = LRef[j];
                if (lead != null)
                    foreach (var p in lead)
                    {
                        x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
                        x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
                    }
                // The box is the union of the bubble box and all leader points, grown by Pad on
                // every side.
                Box[j] = new BoxD(x0 - Pad, y0 - Pad, x1 + Pad, y1 + Pad);
                File(j, true);
            }

            bool Range(BoxD b, out long i0, out long j0, out long i1, out long j1)
            {
                i0 = j0 = i1 = j1 = 0;
                // Boxes containing NaN or infinity, or that are inverted, have no cell range.
                if (Bad(b.X0) || Bad(b.Y0) || Bad(b.X1) || Bad(b.Y1) || b.X1 < b.X0 || b.Y1 < b.Y0) return false;
                double fx0 = Math.Floor(b.X0 / Cs), fy0 = Math.Floor(b.Y0 / Cs);
                double fx1 = Math.Floor(b.X1 / Cs), fy1 = Math.Floor(b.Y1 / Cs);
                if (Math.Abs(fx0) > 1e15 || Math.Abs(fy0) > 1e15 || Math.Abs(fx1) > 1e15 || Math.Abs(fy1) > 1e15) return false;
                i0 = (long)fx0; j0 = (long)fy0; i1 = (long)fx1; j1 = (long)fy1;
                // Only boxes covering at most 4096 cells are filed cell by cell. With Cs = 2, a
                // box from 0 to 3 on both axes covers cells 0 to 1 each way, which is 4 cells.
                return (i1 - i0 + 1) * (j1 - j0 + 1) <= 4096;
            }

            static bool Bad(double v) { return double.IsNaN(v) || double.IsInfinity(v); }

            public void File(int k, bool add)
            {
                long i0, j0, i1, j1;
                if (!Range(Box[k], out i0, out j0, out i1, out j1))
                {
                    // A box with no usable range is kept in BigList instead, and removing it only
                    // clears that flag.
                    if (add) { Big[k] = true; BigList.Add(k); return; }
                    if (Big[k]) { Big[k] = false; BigList.Remove(k); }
                    return;
                }
                for (long i = i0; i <= i1; i++)
                    for (long j = j0; j <= j1; j++)
                    {
                        // The cell column fills the high 32 bits and the row's low 32 bits fill
                        // the rest, so negative rows do not spill into the column bits.
                        long key = (i << 32) ^ (j & 0xFFFFFFFFL);
                        List<int> cell;
                        if (add)
                        {
                            if (!Cells.TryGetValue(key, out cell)) { cell = new List<int>(); Cells[key] = cell; }
                            cell.Add(k);
                        }
                        else if (Cells.TryGetValue(key, out cell))
                        {
                            cell.Remove(k);
                            // Empty cells are dropped so that Cells.Count stays the number of
                            // occupied cells, which Near compares against.
                            if (cell.Count == 0) Cells.Remove(key);
                        }
                    }
            }

            // Brings the grid up to date with the same lists; false if they are not the ones it was built on.
            public bool Follow(Ctx c, List<TTag> tags, List<Bub> bubs)
            {
                // Follow fails unless the context, the tag list and the bubble list are the same
                // objects the grid was built on and the count is unchanged.
                if (!ReferenceEquals(C, c) || !ReferenceEquals(Tags, tags) || !ReferenceEquals(Bubs, bubs) || T.Length != tags.Count || bubs.Count < tags.Count) return false;
                for (int k = 0; k < T.Length; k++)
                {
                    var tag = tags[k];
                    bool same = ReferenceEquals(tag, T[k]) && ReferenceEquals(bubs[k], B[k]);
                    if (same)
                    {
                        var lead = tag != null ? tag.Leader : null;
                        var pts = LPts[k];
                        if (!ReferenceEquals(lead, LRef[k])) same = false;
                        else if (lead != null)
                        {
                            if (pts == null || pts.Length != lead.Count) same = false;
                            else
                                for (int n = 0; n < pts.Length; n++)
                                    if (!lead[n].X.Equals(pts[n].X) || !lead[n].Y.Equals(pts[n].Y)) { same = false; break; }
                        }
                    }
                    // Only entries whose tag, bubble, leader list or leader points changed are
                    // refiled: first removed under the old box, then set and added under the new
                    // one.
                    if (!same) { File(k, false); Set(k); }
                }
                return true;
            }

            public List<int> Near(BoxD b)
            {
                var found = new List<int>();
                int stamp = ++Stamp;
                // Oversized entries are always returned, since they are in no cell.
                foreach (int k in BigList)
                    if (Seen[k] != stamp) { Seen[k] = stamp; found.Add(k); }
                long i0, j0, i1, j1;
                // When the query spans more cells than are occupied, or has no valid range,
                // scanning every entry is cheaper than walking the cells. Results can include
                // entries whose boxes share a cell with the query without actually overlapping it.
                if (!Range(b, out i0, out j0, out i1, out j1) || (i1 - i0 + 1) * (j1 - j0 + 1) > Cells.Count)
                {
                    for (int k = 0; k < T.Length; k++)
                        if (Seen[k] != stamp) { Seen[k] = stamp; found.Add(k); }
                    return found;
                }
                for (long i = i0; i <= i1; i++)
                    for (long j = j0; j <= j1; j++)
                    {
                        List<int> cell;
                        if (Cells.TryGetValue((i << 32) ^ (j & 0xFFFFFFFFL), out cell))
                            foreach (int k in cell)
                                if (Seen[k] != stamp) { Seen[k] = stamp; found.Add(k); }
                    }
                return found;
            }
        }

        private sealed class Cand
        {
            public TTag T;
            public int Touch, Crowns, Tight, Amber, Extra;
            public double Cost;
            public int Blocker = -1;
        }
        internal sealed class OutOfTime : Exception { public OutOfTime() : base("out of time") { } }
        internal sealed class ClockState{ public DateTime Deadline; public double Secs; public Func<bool> Enough; }
        internal sealed class AutoRun { public string Pick; public List<TTag> Tags; public Ctx C; public Memory Memory; public int Stacks, Crowded, NoRoom; public bool Gathered; }

        internal sealed partial class ScoreKeep
        {
            readonly double D, Ch, BGap, K, HW;
            readonly int CrownsVer, CrownsN;
            readonly bool PlantsWinOn;
            readonly double _cs, _bpad;
            public ScoreKeep(Ctx c)
            {
                D = c.D; Ch = c.Ch; BGap = c.BGap; K = c.K; HW = c.HW;
                CrownsVer = c.Crowns.Version; CrownsN = c.Crowns.Count;
                PlantsWinOn = TE.PlantsWin(c);
                // The cell size is 2·D when D is positive and finite. Otherwise it is 1, since NaN
                // also fails D > 0.
                _cs = c.D > 0 && !double.IsInfinity(c.D) ? 2 * c.D : 1; _bpad = TE.BubPad(c);
            }
            public bool Fits(Ctx c)
            {
                // double.Equals treats NaN as equal to NaN, unlike ==, so a NaN setting still
                // matches its own captured value.
                if (!D.Equals(c.D)) return false;
                if (!Ch.Equals(c.Ch)) return false;
                if (!BGap.Equals(c.BGap)) return false;
                if (!K.Equals(c.K)) return false;
                if (!HW.Equals(c.HW)) return false;
                // Both the crowns version and the crown count must match the values captured in
                // the constructor.
                if (CrownsVer != c.Crowns.Version || CrownsN != c.Crowns.Count) return false;
                if (PlantsWinOn != TE.PlantsWin(c)) return false;
                return true;
            }
            public int Crossings, OverTags, Overlaps;
            // Everything the score reads of a tag, worked out once:
            public readonly Dictionary<TTag, Rec> Recs = new Dictionary<TTag, Rec>();
            private readonly Dictionary<long, List<TTag>> _cells = new Dictionary<long, List<TTag>>();
            private readonly List<TTag> _big = new List<TTag>();
            private readonly HashSet<TTag> _seen = new HashSet<TTag>();
            private readonly List<TTag> _buf = new List<TTag>();
        }
    }
}
