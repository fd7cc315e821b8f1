using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Walkways
{
    /// <summary>A path CROSSING kerbed islands. A refuge IS a gap in the island: each island the walkway
    /// crosses is Cut (CarParkClip.Difference) along a band offset either side of the path, and the part of
    /// that band inside the island is kept as the walkway's gap ring.</summary>
    public static class WalkwayRefuges
    {
        /// <summary>The largest gap opening cut for a walkway (mm).</summary>
        public const double GapMm = 1400;

        /// <summary>Gap opening for a path of this width: the width itself, capped at <see cref="GapMm"/>
        /// (<see cref="GapMm"/> when no width is given).</summary>
        public static double GapOf(double widthMm) { return System.Math.Min(widthMm > 0 ? widthMm : GapMm, GapMm); }

        /// <summary>The crossing SPAN of a line on one island around s: grow s0/s1 outward in 50 mm steps
        /// while the line stays inside the island. False = the point at s is not inside.</summary>
        public static bool Span(WalkwayLine line, IList<LayPt> q, double s, out double s0, out double s1)
        {
            s0 = s1 = s;
            // A point outside the island means there is no span to grow, so s0 and s1 both stay at
            // s.
            if (line == null || q == null || q.Count < 3 || !CarParkGeom.InPoly(line.PointAt(s), q)) return false;
            double len = line.Length;
            while (s0 - 50 >= 0 && CarParkGeom.InPoly(line.PointAt(s0 - 50), q)) s0 -= 50;
            while (s1 + 50 <= len && CarParkGeom.InPoly(line.PointAt(s1 + 50), q)) s1 += 50;
            return true;
        }

        /// <summary>The gap BAND between s0/s1: the path sampled every 100 mm and offset gapW/2 either side
        /// along the left normal of the local tangent, one side forward and the other back, as one closed
        /// ring. Never writes the path.</summary>
        public static List<LayPt> Band(WalkwayLine line, double s0, double s1, double gapW)
        {
            // Callers pad the span by 300 mm either side, and this clamp keeps the padded ends on
            // the path. For example, s0 - 300 = -250 becomes 0.
            WalkwayLine sub = line.Sub(System.Math.Max(0, s0), System.Math.Min(line.Length, s1));
            var A = new List<LayPt>();
            var B = new List<LayPt>();
            foreach (var kv in sub.Sample(100))
            {
                LayPt t = sub.TangentAt(kv.Key);
                // The offset is half the gap each side. A 1400 mm gap puts the sides 700 mm left
                // and right of the path.
                LayPt half = new LayPt(-t.Y, t.X) * (gapW / 2); // left normal
                A.Add(kv.Value + half);
                B.Add(kv.Value - half);
            }
            // Reversing the second side closes the outline into one ring: forward along the left
            // offsets, then back along the right. Without it, the ring would cross itself.
            B.Reverse();
            A.AddRange(B);
            return A;
        }

        /// <summary>Walker ramp RUN (mm) for a kerb height: the given height, else the profile's kerb height,
        /// else 150 mm, times the profile's ramp slope.</summary>
        public static double RampRunMm(CarParkProfile p, double kerbMm = 0)
        {
            p = p ?? new CarParkProfile();
            // The given kerb height wins, then the profile's kerb height, then 150. With a ramp
            // slope of 12, a 150 mm kerb gives a 1800 mm run.
            double h = kerbMm > 0 ? kerbMm : (p["kc_kerb_h"] > 0 ? p["kc_kerb_h"] : 150);
            return h * KerbCutCells.FromProfile(p).RampSlope;
        }

        /// <summary>The up-and-over footprint: ramp run UP + flat top (<see cref="KerbCutCells.Behind"/>)
        /// + ramp run DOWN.</summary>
        public static double UpAndOverMm(CarParkProfile p, double kerbMm = 0)
        {
            // Example: a 1800 mm run and a 1000 mm flat top need 1800 + 1000 + 1800 = 4600 mm.
            return 2 * RampRunMm(p, kerbMm) + KerbCutCells.FromProfile(p ?? new CarParkProfile()).Behind;
        }

        /// <summary>Every run of <paramref name="line"/> across one kerbed island with flush ground on BOTH
        /// sides that is shorter than the up-and-over it would need. Sampled every 50 mm; this only READS
        /// the ground.</summary>
        public static List<Short> AutoSpans(WalkwayGround g, WalkwayLine line, CarParkProfile p)
        {
            var outList = new List<Short>();
            if (g == null || line == null || line.Length < 1) return outList;
            double len = line.Length;
            const double step = 50;
            // A change of this value from one sample to the next marks where a run starts or ends.
            // Null means the sample is not on a kerbed island.
            WalkwayIsland island = null;  // the island under the current run (same island object, or null)
            double s0 = 0;
            for (double s = 0; ; s += step)
            {
                // The sample at the path's end always falls through, so a run still open there
                // gets evaluated. It never counts as flush in front.
                bool end = s >= len;
                double sc = System.Math.Min(s, len);
                WalkwayIsland hit;
                WalkwayClass c = g.At(line.PointAt(sc), out hit);
                WalkwayIsland isl = (!end && c == WalkwayClass.Island && hit != null && hit.KerbMm > 0) ? hit : null;
                // The loop skips samples only while it stays on the same island object, or off
                // islands.
                if (!end && isl == island) continue;

                if (island != null)
                {
                    double s1 = sc;
                    // The ground one step before the run start must be flush, so a run at the very
                    // start of the path never qualifies.
                    bool backFlush = s0 - step >= 0 && WalkwayGround.Flush(g.At(line.PointAt(s0 - step)));
                    bool frontFlush = !end && WalkwayGround.Flush(c);
                    double need = UpAndOverMm(p, island.KerbMm);
                    // The 0.5 mm margin keeps spans equal to the need, up to rounding, from being
                    // flagged.
                    if (backFlush && frontFlush && (s1 - s0) < need - 0.5)
                        outList.Add(new Short { S0 = s0, S1 = s1, Island = island, NeedMm = need });
                }
                if (end) break;
                island = isl;
                // The new run starts at the first sample that landed on the new island.
                s0 = sc;
            }
            return outList;
        }

        /// <summary>Collects the walkway's refuge rings into the ground's refuges and returns them: the
        /// placed refuges (cut from the island they land in, else the recorded gap holding them), the recorded
        /// gaps, and, for non-strip walkways, every island span too short for an up-and-over, explained in
        /// <paramref name="said"/> when given.</summary>
        public static List<List<LayPt>> Into(WalkwayGround g, Walkway w, WalkwayLine line, double widthMm,
                                        CarParkProfile p = null, List<string> said = null,
                                        System.Func<double, string> len = null)
        {
            var drawn = new List<List<LayPt>>();
            if (g == null || w == null || line == null) return drawn;
            double gap = GapOf(widthMm);

            // 1) the walkway's placed refuges
            foreach (LayPt r in w.Refuges ?? new List<LayPt>())
            {
                double s = Walkway.Nearest(line, r);
                LayPt c = line.PointAt(s);
                List<LayPt> best = null;
                var island = g.Islands.FirstOrDefault(i => i.Q != null && CarParkGeom.InPoly(c, i.Q));
                double s0, s1;
                if (island != null && Span(line, island.Q, s, out s0, out s1))
                    best = CarParkClip.Intersect(new IList<LayPt>[] { island.Q }, new IList<LayPt>[] { Band(line, s0 - 300, s1 + 300, gap) })
                        .OrderByDescending(a => CarParkGeom.Area(a.Outer)).Select(a => a.Outer).FirstOrDefault();
                if (best == null && w.Gaps != null)
                    best = w.Gaps.FirstOrDefault(q => CarParkGeom.InPoly(c, q));
                if (best != null && best.Count >= 3)
                {
                    g.Refuges.Add(best);
                    drawn.Add(best);
                }
            }

            // 1b) the recorded gaps not taken above
            if (w.Gaps != null)
                foreach (List<LayPt> q in w.Gaps)
                    if (q != null && q.Count >= 3 && !drawn.Contains(q)) { g.Refuges.Add(q); drawn.Add(q); }

            // 2) island spans too short for an up-and-over
            var shorts = w.IsStrip ? new List<Short>() : AutoSpans(g, line, p);
            // Without a formatter, lengths print as whole millimetres with invariant digits.
            var len0 = len ?? (v => System.Math.Round(v).ToString(CultureInfo.InvariantCulture));
            foreach (Short s in shorts)
            {
                List<LayPt> A = CarParkClip.Intersect(new IList<LayPt>[] { s.Island.Q }, new IList<LayPt>[] { Band(line, s.S0 - 300, s.S1 + 300, gap) })
                    .OrderByDescending(a => CarParkGeom.Area(a.Outer)).Select(a => a.Outer).FirstOrDefault();
                if (A == null || A.Count < 3) continue;
                g.Refuges.Add(A);
                drawn.Add(A);
                if (said != null)
                {
                    double cross = RampRunMm(p, s.Island.KerbMm), flat = KerbCutCells.FromProfile(p ?? new CarParkProfile()).Behind;
                    said.Add("the " + (s.Island.Fill ?? "").ToLowerInvariant() + " island is " + len0(s.S1 - s.S0)
                        + " along the path; up and over needs " + len0(cross) + " + " + len0(flat) + " + " + len0(cross)
                        + " = " + len0(s.NeedMm) + " — cut through by a " + len0(gap) + " gap at aisle level");
                }
            }
            return drawn;
        }

        /// <summary>Cuts every island a walkway crosses at its placed refuges and, for non-strip walkways, at
        /// every island span too short for an up-and-over (one cut per island). The span is re-evaluated every
        /// call from the CURRENT line; the kept gap rings are recorded in <see cref="Walkway.Gaps"/>, then the
        /// cut-through ends are cut. Returns the number of cuts.</summary>
        public static int Cut(CarParkLayout L, IList<Walkway> walkways, IList<WalkwayType> types,
                              CarParkProfile p, List<string> notes)
        {
            int cut = 0;
            if (L == null || walkways == null) return 0;
            WalkwayGround g = null; // only the non-strip auto spans need the ground

            foreach (Walkway w in walkways)
            {
                if (w == null) continue;
                // Gaps are cleared before the path checks, so a walkway with no usable path ends
                // with no gaps.
                w.Gaps = new List<List<LayPt>>();
                if (w.Path == null || w.Path.Pts.Count < 2) continue;

                WalkwayLine line = WalkwayLine.Of(w.Path);
                double gapW = GapOf(w.Width(types ?? WalkwayTypes.Known, p));

                // The placed refuges come first, so a refuge that meets no island any more can be noted.
                var host = new List<LayPt>();
                foreach (LayPt r in w.Refuges ?? new List<LayPt>())
                    host.Add(line.PointAt(Walkway.Nearest(line, r)));
                // Hosts with an index below this count come from placed refuges. Only those hosts
                // raise the "meets no island" note.
                int had = host.Count;
                if (!w.IsStrip)
                {
                    g = WalkwayGround.Of(L, null, null, null, null);
                    foreach (Short s in AutoSpans(g, line, p))
                        if (!host.Any(a => CarParkGeom.InPoly(a, s.Island.Q)))
                            host.Add(line.PointAt((s.S0 + s.S1) / 2)); // one per island
                }
                for (int hi = 0; hi < host.Count; hi++)
                {
                    LayPt c = host[hi];
                    double s = Walkway.Nearest(line, c);

                    int idx = L.Pieces.FindIndex(pc => pc.Q != null && pc.Q.Count >= 3
                        && CarParkIslands.Roles.Contains(pc.Role) && CarParkGeom.InPoly(c, pc.Q));
                    if (idx < 0)
                    {
                        if (hi < had && notes != null)
                            notes.Add(w.Name + ": its refuge meets no island any more — kept, nothing cut (Cut a Refuge Here… again, or remove it).");
                        continue;
                    }
                    CarParkPiece island = L.Pieces[idx];

                    // The span's ENDS, from the current line.
                    double ys0, ys1;
                    if (!Span(line, island.Q, s, out ys0, out ys1)) continue;

                    List<LayPt> chord = Band(line, ys0 - 300, ys1 + 300, gapW);
                    List<CarParkArea> pick = CarParkClip.Difference(new IList<LayPt>[] { island.Q }, new IList<LayPt>[] { chord });
                    // The kept ring is taken from the same band as the cut, so the recorded gap
                    // matches the hole exactly.
                    List<LayPt> dedge = CarParkClip.Intersect(new IList<LayPt>[] { island.Q }, new IList<LayPt>[] { chord })
                        .OrderByDescending(a => CarParkGeom.Area(a.Outer)).Select(a => a.Outer).FirstOrDefault();

                    // The pieces that remain go back in at the removed index, so the rest of the
                    // list keeps its order. Pieces smaller than 1e5 mm² (0.1 m²) are dropped.
                    L.Pieces.RemoveAt(idx);
                    foreach (CarParkArea a in pick)
                        if (a.Outer != null && a.Outer.Count >= 3 && CarParkGeom.Area(a.Outer) >= 1e5)
                            L.Pieces.Insert(idx, new CarParkPiece { Role = island.Role, Id = island.Id, Row = island.Row, Q = a.Outer });
                    if (dedge != null) w.Gaps.Add(dedge);
                    cut++;
                }

                // End cuts run after the refuge cuts, on the pieces those cuts left.
                cut += CutEnds(L, w, line, w.Width(types ?? WalkwayTypes.Known, p), p, notes);
            }
            return cut;
        }

        /// <summary>Cuts the walkway's cut-through ends on its current crossings: from each end's middle,
        /// walking outward either way up to its half run + 1 m, the first island met is cut from 300 mm behind
        /// that point to one ramp run past it (one kerb per direction). <see cref="Walkway.EndGaps"/> is
        /// rebuilt every call. Returns the number of cuts.</summary>
        public static int CutEnds(CarParkLayout L, Walkway w, WalkwayLine line, double widthMm,
                                  CarParkProfile p, List<string> notes)
        {
            if (w == null) return 0;
            // EndGaps is reset before any early return, so stale or missing end picks leave it
            // empty.
            w.EndGaps = new List<List<LayPt>>(); // rebuilt every re-cut; empty if the end goes
            // When crossings are stale, nothing is cut and no note is written.
            if (L == null || line == null || w.EndPicks == null || w.CrossingsStale) return 0;
            int cut = 0;
            double len = line.Length;
            double ramp = RampRunMm(p, 0);
            foreach (WalkwayEndPick e in w.EndPicks.Where(x => x.IsCutThrough && w.Crossings.Contains(x.CrossingId)))
            {
                double es = Walkway.Nearest(line, e.Mid);
                int n = 0;
                foreach (int dir in new[] { -1, 1 })
                {
                    // The walk goes 50 mm at a time, up to the half run plus 1000 mm, for example
                    // 2500 mm for a half run of 1500.
                    for (double r = 0; r <= e.HalfRunMm + 1000; r += 50)
                    {
                        double ss = es + dir * r;
                        // Walking off either end of the path ends that direction.
                        if (ss < 0 || ss > len) break;
                        LayPt c = line.PointAt(ss);
                        int idx = L.Pieces.FindIndex(pc => pc.Q != null && pc.Q.Count >= 3
                            && CarParkIslands.Roles.Contains(pc.Role) && CarParkGeom.InPoly(c, pc.Q));
                        if (idx < 0) continue;
                        CarParkPiece island = L.Pieces[idx];
                        // The cut reaches 300 mm back behind the hit point and one ramp run beyond
                        // it. With dir = -1, ss = 1000 and a ramp of 1800, that gives from = 1300
                        // and to = -800. The min/max reorders these, and Band clamps them to
                        // 0..1300.
                        double from = ss - dir * 300, to = ss + dir * ramp;
                        List<LayPt> chord = Band(line, System.Math.Min(from, to), System.Math.Max(from, to), widthMm);
                        List<LayPt> dedge = CarParkClip.Intersect(new IList<LayPt>[] { island.Q }, new IList<LayPt>[] { chord })
                            .OrderByDescending(a => CarParkGeom.Area(a.Outer)).Select(a => a.Outer).FirstOrDefault();
                        // An empty intersection stops this direction without cutting.
                        if (dedge == null || dedge.Count < 3) break;
                        List<CarParkArea> pick = CarParkClip.Difference(new IList<LayPt>[] { island.Q }, new IList<LayPt>[] { chord });
                        L.Pieces.RemoveAt(idx);
                        foreach (CarParkArea a in pick)
                            if (a.Outer != null && a.Outer.Count >= 3 && CarParkGeom.Area(a.Outer) >= 1e5)
                                L.Pieces.Insert(idx, new CarParkPiece { Role = island.Role, Id = island.Id, Row = island.Row, Q = a.Outer });
                        (w.Gaps ?? (w.Gaps = new List<List<LayPt>>())).Add(dedge);
                        w.EndGaps.Add(dedge);
                        n++;
                        cut++;
                        // After one cut, the search stops in this direction, so each end cuts at
                        // most one kerb per direction.
                        break; // one kerb per end
                    }
                }
                if (n == 0 && notes != null)
                    notes.Add(w.Name + ": Cut Through was picked on a crossing, but no island meets it any more — nothing cut.");
            }
            return cut;
        }

        /// <summary>One island span too short for an up-and-over.</summary>
        public sealed class Short
        {
            public double S0;
            public double S1;
            public WalkwayIsland Island;
            public double NeedMm;
        }
    }
}
