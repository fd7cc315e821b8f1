/*
 * Turns a car park layout's rows and slots into numbered, world-space pieces and then totals them.
 * Number runs first: it sorts the rows, assigns row and bay ids and rebuilds the skip list. Pieces
 * then reads those ids while it rebuilds L.Pieces: bays, islands, row ends, strips and bend parts,
 * followed by island tidying, aisles, arrows and kerb or paint strips. Island necks are either run
 * inside Pieces or deferred by setting NecksDue and then run later through NecksOn. IslandNecks
 * ends by calling Count, which refills the totals in L.C, including line length from LineMm and
 * ZoneQuads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    public static class CarParkCount
    {
        /// <summary>
        /// Bays share one running sequence across Rows and then EdgeRows. For example, a row of
        /// bay, skip, bay becomes B-1, B-2 and B-3, and B-2 is also recorded as a skip with BayNo
        /// 2.
        /// </summary>
        public static void Number(CarParkLayout L, CarParkProfile p)
        {
            // The sort works on a copy that replaces L.Rows, ordering by Front and breaking ties
            // by A, so the numbering follows that order.
            var sorted = new List<CarParkRow>(L.Rows);
            sorted.Sort((x, y) => { int c = x.Front.CompareTo(y.Front); return c == 0 ? x.A.CompareTo(y.A) : c; });
            L.Rows = sorted;
            // Skips is cleared so that running Number again rebuilds the list instead of appending
            // duplicates.
            int r = 1, b = 1; L.Skips.Clear();
            foreach (var rows in new[] { L.Rows, L.EdgeRows })
                foreach (var row in rows)
                {
                    row.Id = "R-" + (r++);
                    foreach (var s in row.Slots)
                    {
                        if (s.T == "accg" && s.Parts != null)
                        {
                            // In an accessible group only the "acc" parts take a bay number; the
                            // zones between them take none.
                            foreach (var p2 in s.Parts) if (p2.T == "acc") p2.Id = "B-" + (b++);
                        }
                        else if (s.T == "bay" || s.T == "ev" || s.T == "fam") s.Id = "B-" + (b++);
                        // an opening that does not fit numbers like the bay it stands in for
                        else if (s.T == "skip" || s.T == "skipgone" || s.T == "offer")
                        {
                            // The number is taken even though no bay is drawn here, so every later
                            // bay keeps the same number it would have had.
                            int n = b++; s.Id = "B-" + n;
                            L.Skips.Add(new CarParkSkip { BayNo = n, InsideMm = CurveBays.InsideWidth(s, p),
                                NarrowMm = s.Narrow, WideMm = s.Wide,
                                At = L.Frame.ToWorld(CarParkGeom.Centroid(s.Q)) });
                            // Once recorded, "skip" becomes "offer", and "offer" is still numbered
                            // and recorded on later runs, so repeated numbering stays the same.
                            if (s.T == "skip") s.T = "offer";
                        }
                    }
                }
        }
        /// <summary>
        /// Returns how many gore pieces were added. The count is zero when paint is false, even if
        /// lone islands were turned into aisle.
        /// </summary>
        internal static int PaintLone(System.Collections.Generic.List<CarParkPiece> P,
            System.Collections.Generic.HashSet<CarParkPiece> paveBefore, double minW, double minL, bool paint = true)
        {
            // Only bay outlines with at least three points are gathered, since the proximity test
            // needs a polygon.
            var bays = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(P, x =>
                CarParkTypes.IsBay(x.Role) && x.Q != null && x.Q.Count >= 3), x => x.Q));
            // A piece counts as behind a bay when the bounding boxes meet within 300 and some
            // vertex of either shape lies within 300 of the other's edges. Checking in both
            // directions catches shapes that touch without sharing vertices.
            Func<System.Collections.Generic.IList<LandscapeSuite.Core.Lay.LayPt>, bool> behindBay = q =>
                bays.Any(b => CarParkGeom.BoxesMeet(b, q, 300) && (b.Any(v => Dist(v, q) < 300) || q.Any(v => Dist(v, b) < 300)));
            int n = 0; var gores = new System.Collections.Generic.List<CarParkPiece>();
            for (int i = 0; i < P.Count; i++)
            {
                var x = P[i];
                if (x.Q == null || x.Q.Count < 3) continue;
                // An aisle that is missing from the earlier snapshot was added or replaced after
                // that snapshot was taken.
                bool survivor = x.Role == "aisle" && !paveBefore.Contains(x);
                // An island, but never a strip, is lone when CarParkIslands.Fits rejects it for
                // the minimum width and length.
                bool lone = CarParkIslands.Roles.Contains(x.Role) && x.Role != "strip" && !CarParkIslands.Fits(x.Q, minW, minL, 30);
                if ((!survivor && !lone) || behindBay(x.Q)) continue;
                // The lone island keeps its outline but becomes paved aisle.
                if (lone) P[i] = new CarParkPiece { Role = "aisle", Q = x.Q };
                if (paint) { gores.Add(new CarParkPiece { Role = "gore", Q = x.Q }); n++; }
            }
            // Gores are appended after the loop so the loop never walks over pieces it has just
            // added.
            P.AddRange(gores);
            return n;
        }
        /// <summary>
        /// The distance is the minimum distance from v to every edge of q, including the closing
        /// edge from the last point back to the first.
        /// </summary>
        static double Dist(LandscapeSuite.Core.Lay.LayPt v, System.Collections.Generic.IList<LandscapeSuite.Core.Lay.LayPt> q)
        {
            double d = double.MaxValue;
            for (int e = 0; e < q.Count; e++) d = Math.Min(d, CarParkGeom.SegDist(v, q[e], q[(e + 1) % q.Count]));
            return d;
        }
        /// <summary>
        /// Every step works in world coordinates. Slot outlines in frame coordinates are converted
        /// through F.ToWorld, while L.Extra outlines are added without conversion.
        /// </summary>
        internal static void Pieces(CarParkContext c, CarParkLayout L)
        {
            var F = L.Frame; var P = L.Pieces; P.Clear(); L.Arrows.Clear(); L.Trees.Clear();
            var withEnd = new System.Collections.Generic.List<CarParkPiece>();
            var filled = CarParkFill.FillQuads(L);
            // When there is no spec or the island kind is empty, the kind falls back to
            // "Planting".
            L.IslandKind = c.Spec == null || string.IsNullOrEmpty(c.Spec.IslandKind) ? "Planting" : c.Spec.IslandKind;
            foreach (var rows in new[] { L.Rows, L.EdgeRows })
                foreach (var row in rows)
                {
                foreach (var s in row.Slots)
                {
                    if (s.T == "accg" && s.Parts != null) { AccPieces(c, L, row, s.Parts, P); continue; }
                    switch (s.T)
                    {
                        case "bay": case "ev": case "fam": P.Add(new CarParkPiece { Role = s.T, Q = F.ToWorld(s.Q), Id = s.Id, Row = row.Id, Open = true }); break;
                        // With a site outline (SiteF), row islands are skipped because
                        // CarParkFill.Islands produces the islands in the branch below.
                        case "island": if (L.SiteF != null) break; P.Add(new CarParkPiece { Role = s.T, Q = F.ToWorld(s.Q), Id = s.Id, Row = row.Id }); break;
                        case "offer": case "turn": { var w = F.ToWorld(s.Q); P.Add(new CarParkPiece { Role = s.T, Q = w, Id = s.Id, Row = row.Id }); break; }
                    }
                }
                // Row ends are made only for straight rows without a site outline. An end narrower
                // than 50 is dropped, and one narrower than 300 is held in withEnd.
                if (!row.Curve && L.SiteF == null)
                    foreach (var q in CarParkFill.EndsOf(row, filled))
                    {
                        CarParkGeom.Box(q, out double ax0, out double ay0, out double ax1, out double ay1);
                        if (ax1 - ax0 < 50) continue;
                        var world = F.ToWorld(q);
                        // a narrow end is only kept where it touches an island
                            if (ax1 - ax0 < 300) withEnd.Add(new CarParkPiece { Role = "end", Q = world, Row = row.Id });
                            else P.Add(new CarParkPiece { Role = "end", Q = world, Row = row.Id });
                    }
                }
            // Strips, extra islands and held narrow ends are used only when there is no site
            // outline.
            if (L.SiteF != null)
                CarParkFill.Islands(c, L, P);
            else
            {
            for (int i = 0; i < L.Strips.Count; i++)
                P.Add(new CarParkPiece { Role = "strip", Q = F.ToWorld(L.Strips[i]) });
            foreach (var q in L.Extra) if (q != null && q.Count >= 3) P.Add(new CarParkPiece { Role = "island", Q = q });
            // A held narrow end is added only if it meets an island-role piece, tested with a box
            // margin of 2 and an overlap margin of -2.
            foreach (var e in withEnd)
                if (P.Any(x => CarParkIslands.Roles.Contains(x.Role) && x.Q != null &&
                    CarParkGeom.BoxesMeet(x.Q, e.Q, 2) && CarParkGeom.QuadsOverlap(x.Q, e.Q, -2))) P.Add(e);
            }
            // Bend middles of kind "Island" become islands in both branches.
            foreach (var b in L.Bends)
                if (b.Middle != null && b.MiddleKind == "Island")
                    P.Add(new CarParkPiece { Role = "island", Q = F.ToWorld(b.Middle) });

            if (L.SiteF == null)
                CarParkIslands.Merge(P, 2);
            // Snapshot of the aisle pieces present before tidying. PaintLone uses it to tell these
            // apart from aisle pieces added or replaced by the steps in between.
            var marked = new System.Collections.Generic.HashSet<CarParkPiece>(P.Where(x => x.Role == "aisle"));
            // Each setting falls back to its default (1500, 2500 or 1000) when c.P is null or the
            // value is not positive, because the lifted comparison with null is false.
            CarParkIslands.Tidy(P,
                c.P?["island_min"] > 0 ? c.P["island_min"] : 1500,
                c.P?["island_min_l"] > 0 ? c.P["island_min_l"] : 2500,
                c.P?["island_fillet"] > 0 ? c.P["island_fillet"] : 1000,
                L.Strips.Select(q => (IList<LayPt>)F.ToWorld(q)).ToList());
            // Gaps are joined only when island_gap is set and positive.
            if (c.P != null && c.P["island_gap"] > 0)
                CarParkIslands.JoinGaps(P, c.P["island_gap"],
                    L.Keep.Select(q => (IList<LayPt>)F.ToWorld(q)).ToList(), c.P["island_min"] > 0 ? c.P["island_min"] : 1500,
                    L.Strips.Select(q => (IList<LayPt>)F.ToWorld(q)).ToList());
            if (c.Spec != null && c.Spec.SiteArcs != null)
                CarParkIslands.KeepInside(P, c.Spec.SiteArcs);
            {
                // For each row, the first bay is flagged true and the last bay false, giving the
                // two row ends that SquareEnds works on.
                var hits = new System.Collections.Generic.List<KeyValuePair<System.Collections.Generic.List<LayPt>, bool>>();
                foreach (var rows in new[] { L.Rows, L.EdgeRows })
                    foreach (var row in rows)
                    {
                        var bs = row.Slots.Where(s => s.Q != null && s.Q.Count == 4 && CarParkTypes.IsBay(s.T)).ToList();
                        if (bs.Count == 0) continue;
                        hits.Add(new KeyValuePair<List<LayPt>, bool>(F.ToWorld(bs[0].Q), true));
                        hits.Add(new KeyValuePair<List<LayPt>, bool>(F.ToWorld(bs[bs.Count - 1].Q), false));
                    }
                var aisles = new System.Collections.Generic.List<System.Collections.Generic.IList<LayPt>>();
                // Any of the four bend parts with at least three points is passed to SquareEnds as
                // aisle area.
                foreach (var bend in L.Bends)
                {
                    if (bend.Tip != null && bend.Tip.Count >= 3) aisles.Add(F.ToWorld(bend.Tip));
                    if (bend.Region != null && bend.Region.Count >= 3) aisles.Add(F.ToWorld(bend.Region));
                    if (bend.Fill != null && bend.Fill.Count >= 3) aisles.Add(F.ToWorld(bend.Fill));
                    if (bend.Corner != null && bend.Corner.Count >= 3) aisles.Add(F.ToWorld(bend.Corner));
                }
                CarParkIslands.SquareEnds(P, hits, aisles, 3000, 7000);
                CarParkMerge.Noses(c, L, P);
                // Keep areas are cut out of every island-role piece that overlaps them. Only the
                // largest remaining part replaces the piece, and it keeps the piece's role, id and
                // row.
                if (L.Keep.Count > 0)
                {
                    var kI = L.Keep.Select(q => F.ToWorld(q)).ToList();
                    for (int i = 0; i < P.Count; i++)
                    {
                        var x = P[i];
                        if (!CarParkIslands.Roles.Contains(x.Role) || x.Q == null || x.Q.Count < 3) continue;
                        var over = kI.Where(k => CarParkGeom.BoxesMeet(k, x.Q, 1) && CarParkGeom.Overlap(x.Q, k, 1)).ToList();
                        if (over.Count == 0) continue;
                        var pieces = CarParkClip.Difference(new[] { x.Q }, over);
                        var keep = pieces.OrderByDescending(a => CarParkClip.Area(a)).FirstOrDefault();
                        if (keep != null) P[i] = new CarParkPiece { Role = x.Role, Id = x.Id, Row = x.Row, Q = CarParkGeom.Clean(keep.Outer, 0.5) };
                    }
                }
                CarParkIslands.Unspike(P);
                // Lone islands are painted unless the spec sets LoneIsland to "None"; when there
                // is no spec they are painted.
                L.C.LonePainted = PaintLone(P, marked,
                    c.P != null && c.P["island_min"] > 0 ? c.P["island_min"] : 1500,
                    c.P != null && c.P["island_min_l"] > 0 ? c.P["island_min_l"] : 2500,
                    c.Spec == null || c.Spec.LoneIsland != "None");
            // When necks are deferred, NecksDue marks the layout for NecksOn. Otherwise
            // IslandNecks runs now and also recounts.
            if (c.DeferNecks) L.NecksDue = true; else IslandNecks(c, L);
            for (int i = 0; i < L.Aisles.Count; i++)
            {
                var q = L.Aisles[i];
                P.Add(new CarParkPiece { Role = "aisle", Q = F.ToWorld(q) });
                // one arrow for every twenty metres of aisle, spread along it and pointing along it
                int sg = i < L.AisleSign.Count ? L.AisleSign[i] : 0;
                if (sg != 0)
                {
                    // The aisle quad is read in frame coordinates, with q[0] and q[2] as opposite
                    // corners. The arrows sit on the mid-height line between them.
                    double x0 = q[0].X, x1 = q[2].X, y = (q[0].Y + q[2].Y) / 2, len = x1 - x0;
                    // Arrows are placed at the centres of n equal parts. For len 45000, n = 2 and
                    // the arrows sit at x0+11250 and x0+33750. A negative sign turns the angle by
                    // 180 degrees.
                    int n = Math.Max(1, (int)Math.Floor(len / 20000.0)); double ang = (L.ThetaDeg + (sg < 0 ? 180 : 0)) * Math.PI / 180;
                    for (int m = 0; m < n; m++)
                        L.Arrows.Add(new CarParkArrow { At = F.ToWorld(new LayPt(x0 + len * (m + 0.5) / n, y)), AngleRad = ang });
                }
            }
            foreach (var q in L.Conns) P.Add(new CarParkPiece { Role = "aisle", Q = F.ToWorld(q) });
            foreach (var q in L.Mouths) P.Add(new CarParkPiece { Role = "aisle", Q = F.ToWorld(q) });
            foreach (var b in L.Bends)
            {
                if (b.Region != null && b.Region.Count >= 3) P.Add(new CarParkPiece { Role = "bend", Q = F.ToWorld(b.Region) });
                // An outer kerb strip is added without a site outline, or with one only where
                // OuterStripAlongOutline accepts the bend.
                if (b.KerbOut != null && b.KerbOut.Count >= 3 && (L.SiteF == null || CarParkAisles.OuterStripAlongOutline(b, L.SiteF)))
                    P.Add(new CarParkPiece { Role = "kerbstrip", Q = F.ToWorld(b.KerbOut) });
                if (b.Middle != null && b.MiddleKind == "Divider") P.Add(new CarParkPiece { Role = "divider", Q = F.ToWorld(b.Middle) });
                if (b.MidLine != null && b.MidLine.Count >= 2 && b.MiddleKind == "Line") P.Add(new CarParkPiece { Role = "midline", Q = F.ToWorld(b.MidLine), Open = true });
            }
            // Aisle-edge strips are "paintstrip" only when the spec asks for "Painted"; otherwise
            // they are "kerbstrip".
            string stripRole = c.Spec != null && c.Spec.AisleEdges == "Painted" ? "paintstrip" : "kerbstrip";
            foreach (var sq in CarParkAisles.Strips(L, c.Spec, c.P))
                P.Add(new CarParkPiece { Role = stripRole, Q = F.ToWorld(sq) });
            if (L.Throat != null) P.Add(new CarParkPiece { Role = "entry", Q = F.ToWorld(L.Throat) });
            if (L.RingOuter != null) P.Add(new CarParkPiece { Role = "ring", Q = F.ToWorld(L.RingOuter) });
            if (L.RingInner != null) P.Add(new CarParkPiece { Role = "ring", Q = F.ToWorld(L.RingInner) });
            // PavingCache is cleared because the piece list has just been rebuilt.
            L.PavingCache = null;
            }
        }
        internal static void NecksOn(CarParkContext c, System.Collections.Generic.IEnumerable<CarParkLayout> ls,
            System.Threading.CancellationToken ct = default)
        {
            // The list is filtered to non-null layouts with necks due, then made distinct and
            // copied before the run, so no layout is processed twice at once.
            System.Threading.Tasks.Parallel.ForEach(ls.Where(x => x != null && x.NecksDue).Distinct().ToList(),
                CarParkLive.Fair(ct), L => CarParkLive.Low(() => { IslandNecks(c, L); return 0; }));
            // Once pending necks are done, later Pieces calls run necks inline again.
            c.DeferNecks = false;
        }

        internal static void IslandNecks(CarParkContext c, CarParkLayout L)
        {
            var F = L.Frame; var P = L.Pieces;
            // The island sources are the row strips and every bend middle of kind "Island" with at
            // least three points.
            var isl = new System.Collections.Generic.List<System.Collections.Generic.IList<LayPt>>();
            foreach (var q in L.Strips) isl.Add(F.ToWorld(q));
            foreach (var b in L.Bends)
                if (b.Middle != null && b.Middle.Count >= 3 && b.MiddleKind == "Island")
                    isl.Add(F.ToWorld(b.Middle));
            var bays = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(P, x =>
                x.Q != null && x.Q.Count >= 3 && CarParkTypes.IsBay(x.Role)), x => (System.Collections.Generic.IList<LayPt>)x.Q));
            var others = CarParkPreview.Others(P);
            var inSite = CarParkPreview.InSite(L);
            // The same defaults as in Pieces apply: 1000, 1500, 2500 and 2500.
            double fil = c.P != null && c.P["island_fillet"] > 0 ? c.P["island_fillet"] : 1000;
            // The grid covers bays, zones and islands. The point test below accepts points inside
            // the site (or anywhere, when there is no site) that no such piece holds.
            var solid = new CarParkIslands.Grid(P.Where(x => x.Q != null && x.Q.Count >= 3 &&
                (CarParkTypes.IsBay(x.Role) || x.Role == "zone" || CarParkTypes.IsIsland(x.Role))).Select(x => x.Q));
            CarParkIslands.Necks(P,
                c.P?["island_min"] > 0 ? c.P["island_min"] : 1500,
                c.P?["island_min_l"] > 0 ? c.P["island_min_l"] : 2500,
                isl, q => CarParkPreview.IslandOutline(q, bays, fil, inSite, others),
                pt => (inSite == null || inSite(pt)) && !solid.Holds(pt),
                fil,
                c.P?["island_start"] > 0 ? c.P["island_start"] : 2500, bays);
            // Clearing NecksDue and recounting here keeps L.C matching the pieces, whether necks
            // ran inline or deferred.
            L.NecksDue = false;
            L.PavingCache = null;
            Count(L);
        }

        /// <summary>
        /// Each zone is attached to a neighbouring acc bay or kept as a standalone zone piece.
        /// Example: acc, zone, acc with sharing off and side "Right" attaches the zone to the bay
        /// at index 0, which is widened over it.
        /// </summary>
        static void AccPieces(CarParkContext c, CarParkLayout L, CarParkRow r, System.Collections.Generic.List<CarParkSlot> parts, System.Collections.Generic.List<CarParkPiece> P)
        {
            var F = L.Frame;
            // Sharing is on by default when there is no context or spec.
            bool oneUsed = c == null || c.Spec == null || c.Spec.AccZoneShare;
            string acc = c == null || c.Spec == null || string.IsNullOrEmpty(c.Spec.AccZoneSide) ? "Right" : c.Spec.AccZoneSide;
            var subs = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();
            var islands = new System.Collections.Generic.List<int>();
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i].T != "zone") continue;
                bool accL = i > 0 && parts[i - 1].T == "acc";
                bool accR = i + 1 < parts.Count && parts[i + 1].T == "acc";
                // With sharing on, a zone between two acc bays belongs to neither and stays a
                // standalone zone.
                if (oneUsed && accL && accR) { islands.Add(i); continue; }
                int belongs;
                // With side "Left", the zone joins the bay at i+1, the bay on whose left it lies;
                // otherwise it joins the bay at i-1.
                if (accL && accR) belongs = acc == "Left" ? i + 1 : i - 1;
                else if (accL) belongs = i - 1;
                else if (accR) belongs = i + 1;
                else { islands.Add(i); continue; }
                if (!subs.TryGetValue(belongs, out var ls)) subs[belongs] = ls = new System.Collections.Generic.List<int>();
                ls.Add(i);
            }
            for (int i = 0; i < parts.Count; i++)
            {
                var s = parts[i];
                if (s.T == "acc")
                {
                    var q = s.Q;
                    var piece = new CarParkPiece { Role = "acc", Id = s.Id, Row = r.Id, Open = true };
                    // the bay takes in the zones that belong to it, which are kept for the count
                    if (subs.TryGetValue(i, out var ls))
                    {
                        // Corners are taken in the order TL, TR, BR, BL.
                        LayPt TL = q[0], TR = q[1], BR = q[2], BL = q[3];
                        piece.Zones = new System.Collections.Generic.List<System.Collections.Generic.List<LayPt>>();
                        foreach (int k in ls)
                        {
                            var z = parts[k].Q;
                            // A zone before the bay moves the left corners to the zone's far side,
                            // and one after it moves the right corners, so the merged outline
                            // spans the bay and its zones.
                            if (k < i) { TL = z[0]; BL = z[3]; } else { TR = z[1]; BR = z[2]; }
                            piece.Zones.Add(F.ToWorld(z));
                        }
                        q = new System.Collections.Generic.List<LayPt> { TL, TR, BR, BL };
                    }
                    piece.Q = F.ToWorld(q);
                    P.Add(piece);
                }
                else if (s.T == "zone" && islands.Contains(i))
                    P.Add(new CarParkPiece { Role = "zone", Q = F.ToWorld(s.Q), Row = r.Id });
            }
            // Zone marking settings are copied only when a spec exists. A null mark defaults to
            // "Stripes".
            if (c != null && c.Spec != null) { L.ZoneMark = c.Spec.AccZoneMark ?? "Stripes"; L.StripeEvery = c.Spec.AccStripeEvery; L.StripeDeg = c.Spec.AccStripeDeg; }
        }
        /// <summary>
        /// The result is the minimum distance from q to each edge of p, including the closing edge.
        /// </summary>
        static double EdgeDist(LayPt q, System.Collections.Generic.IList<LayPt> p)
        {
            double d = double.MaxValue;
            for (int a = 0; a < p.Count; a++) d = Math.Min(d, CarParkGeom.SegDist(q, p[a], p[(a + 1) % p.Count]));
            return d;
        }

        public static void Count(CarParkLayout L)
        {
            // All totals are reset first, so calling Count again never adds onto old values.
            var t = L.C; t.Std = t.Acc = t.Ev = t.Fam = t.Islands = t.Turn = 0;
            foreach (var p in L.Pieces)
            {
                switch (p.Role)
                {
                    case "bay": t.Std++; break; case "acc": t.Acc++; break; case "ev": t.Ev++; break; case "fam": t.Fam++; break;
                    case "turn": t.Turn++; break;
                    // Row ends, islands, offers and strips all count as islands. Roles not listed,
                    // such as aisle, gore or zone, are not counted.
                    case "end": case "island": case "offer": case "strip": t.Islands++; break;
                }
            }
            t.Skipped = L.Skips.Count;
            // Stripe length is added only when zones are marked with "Stripes", using both
            // standalone zones and zones merged into acc bays.
            t.LineMm = LineMm(L.Pieces) + (L.ZoneMark == "Stripes" ? CarParkZone.Length(ZoneQuads(L.Pieces), L.StripeEvery, L.StripeDeg) : 0);
        }

        public static System.Collections.Generic.List<System.Collections.Generic.IList<LayPt>> ZoneQuads(
            System.Collections.Generic.IEnumerable<CarParkPiece> pieces)
        {
            // Standalone zone pieces and the Zones lists held by acc pieces are both collected, so
            // each zone is measured wherever it ended up.
            var q = new System.Collections.Generic.List<System.Collections.Generic.IList<LayPt>>();
            foreach (var p in pieces)
            {
                if (p.Role == "zone" && p.Q != null) q.Add(p.Q);
                if (p.Zones != null) q.AddRange(p.Zones);
            }
            return q;
        }

        // each bay's two measured edges are shared with its neighbours, so edges are
        // keyed by position and counted once
        public static double LineMm(System.Collections.Generic.IEnumerable<CarParkPiece> pieces)
        {
            // The key is made from both endpoints in sorted order, so an edge reads the same in
            // either direction. For example, (0,5000)-(0,0.3) and (0,0)-(0,5000) both give
            // "0,0|0,5000" and are counted once.
            var seen = new System.Collections.Generic.HashSet<string>(); double len = 0;
            Action<LayPt, LayPt> edge = (a, b) =>
            {
                string ka = K(a), kb = K(b);
                string key = string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka;
                if (seen.Add(key)) len += CarParkGeom.Dist(a, b);
            };
            foreach (var p in pieces)
            {
                // Only edges 0-3 and 1-2 are measured, and this assumes each outline has four
                // points.
                if (p.Role == "bay" || p.Role == "acc" || p.Role == "ev" || p.Role == "fam") { edge(p.Q[0], p.Q[3]); edge(p.Q[1], p.Q[2]); }
                if (p.Role == "zone") { edge(p.Q[0], p.Q[3]); edge(p.Q[1], p.Q[2]); }
                if (p.Zones != null)
                    foreach (var z in p.Zones) { edge(z[0], z[3]); edge(z[1], z[2]); }
            }
            return len;
        }
        /// <summary>
        /// Coordinates are rounded to whole units and formatted with the invariant culture, so keys
        /// do not depend on locale. Math.Round uses banker's rounding here, so 2.5 becomes 2 and
        /// 3.5 becomes 4.
        /// </summary>
        static string K(LayPt p) => Math.Round(p.X).ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + Math.Round(p.Y).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
