using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Walkways
{
    /// <summary>
    /// Plans a walkway along its line: the ground it crosses, its crossings, kerb cuts,
    /// tactile bands, edges, paving areas and where its ends lead.
    /// </summary>
    public static class WalkwayPlan
    {
        /// <summary>Along-path sample step, mm.</summary>
        public const double Step = 100;

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>The crossing kind a path starts with: a raised table for a strip path with no
        /// type of its own, a zebra with no type, else its type's crossing.</summary>
        public static string StartKind(Walkway w, WalkwayType t)
        {
            // A strip path without its own type starts with a Raised Table even when a type is
            // passed.
            if (w != null && w.IsStrip && w.Own == null) return "Raised Table";
            return t == null ? "Zebra" : t.Crossing;
        }

        /// <summary>
        /// The ends a strip path may take. A Kerb Cut is the one choice that depends on whether
        /// it fits — the island's kerb-to-kerb width across the path against two ramps (for the
        /// island's kerb depth) and the path's width. A Raised Table and a Cut Through are
        /// always offered.
        /// </summary>
        public static List<EndOption> StripEndOptions(double islandAcrossMm, double pathWidthMm, CarParkProfile p,
            double kerbMm = 0, Func<double, string> len = null)
        {
            // The default shows mm as metres to two decimals with a point, whatever the culture:
            // 4200 → "4.20 m".
            len ??= v => (v / 1000).ToString("0.00", Inv) + " m";
            double ramp = WalkwayRefuges.RampRunMm(p, kerbMm);
            double need = 2 * ramp + pathWidthMm;
            var kerb = new EndOption { Word = "Kerb Cut", NeedMm = need, HaveMm = islandAcrossMm,
                Offered = islandAcrossMm >= need - 0.5 };
            kerb.Why = kerb.Offered
                ? $"two ramps {len(ramp)} beside the {len(pathWidthMm)} path fit the island's {len(islandAcrossMm)}"
                : $"needs {len(need)} (two ramps {len(ramp)} + the path {len(pathWidthMm)}), this island is {len(islandAcrossMm)}";
            return new List<EndOption>
            {
                new EndOption { Word = "Raised Table", Why = "the path keeps its level across the aisle (where a path in an island starts)" },
                kerb,
                new EndOption { Word = "Cut Through", Why = "the island cut at aisle level where the path leaves it — always possible" },
            };
        }

        public sealed class EndOption
        {
            public string Word = "";
            public double NeedMm;
            public double HaveMm;
            public bool Offered = true;
            public string Why = "";
        }

        /// <summary>
        /// The island width across the path at a crossing: at each end of the crossing the
        /// raised island run that meets it is probed a little way in, across the path's
        /// direction there. The narrower width wins; its island's kerb depth is handed back
        /// through <paramref name="kerbMm"/>.
        /// </summary>
        public static double IslandAcrossAt(WalkwayPlanResult r, WalkwayCrossing c, out double kerbMm)
        {
            kerbMm = 0;
            if (r == null || c == null || r.Line == null || r.Runs == null) return 0;
            double best = 0;
            double[] sides = { c.S0, c.S1 };
            for (int k = 0; k < sides.Length; k++)
            {
                double s = sides[k];
                // The island run the path meets at this end
                var isl = r.Runs.FirstOrDefault(x => !x.Flush && x.Cls == WalkwayClass.Island && x.Island != null
                    && x.Island.Q != null && x.Island.Q.Count >= 3 && (Math.Abs(x.S1 - s) < 2 || Math.Abs(x.S0 - s) < 2));
                if (isl == null) continue;
                // If the run ends at this crossing end it lies behind s, so the probe goes
                // backwards into it; otherwise it goes forwards.
                double dir = Math.Abs(isl.S1 - s) < 2 ? -1 : 1;
                // The probe goes at most 200 mm in, or half the run if shorter, so it stays inside
                // the run. A 300 mm run is probed 150 mm in.
                double probe = s + dir * Math.Min(200, isl.Length / 2);
                LayPt a = r.Line.PointAt(probe), tg = r.Line.TangentAt(probe);
                double width = Chord(isl.Island.Q, a, new LayPt(-tg.Y, tg.X));
                // Zero means no width yet, so a zero chord is ignored and the narrower of the two
                // ends wins. The kerb depth is taken from that same island.
                if (width > 0 && (best == 0 || width < best))
                {
                    best = width;
                    kerbMm = isl.Island.KerbMm;
                }
            }
            return best;
        }

        /// <summary>The island-polygon width along the line p + u*d through p.</summary>
        public static double Chord(IList<LayPt> q, LayPt p, LayPt d)
        {
            double len = d.Length;
            if (len < 1e-12 || q == null || q.Count < 3) return 0;
            // d is made unit length so u is a distance in mm along the line.
            d = d * (1 / len);
            var ts = new List<double>();
            for (int i = 0; i < q.Count; i++)
            {
                LayPt a = q[i], e = q[(i + 1) % q.Count] - a;
                double den = d.Cross(e);
                // An edge parallel to the probe line cannot cross it and is skipped.
                if (Math.Abs(den) < 1e-12) continue;
                LayPt ap = a - p;
                // u is the distance along the probe line, f the fraction along edge e. Only edges
                // hit within their own length (with a tiny tolerance for vertices) are kept.
                double u = ap.Cross(e) / den, f = ap.Cross(d) / den;
                if (f < -1e-9 || f > 1 + 1e-9) continue;
                ts.Add(u);
            }
            ts.Sort();
            double neg = double.NegativeInfinity, pos = double.PositiveInfinity;
            // The sorted hits leave neg at the last crossing at or behind p and pos at the first
            // ahead of it. Only the two crossings nearest p count. For a square 0..4000 with p at
            // x = 1000 and d = (1,0), the hits are −1000 and 3000, giving 4000.
            foreach (double t in ts) { if (t <= 0) neg = t; else { pos = t; break; } }
            // With no crossing on one side there is no chord through p, and the width is 0.
            return !double.IsInfinity(neg) && !double.IsInfinity(pos) ? pos - neg : 0;
        }

        /// <summary>
        /// The plan of a walkway on the given ground: its runs, crossings, kerb cuts, tactile
        /// bands, edges, areas, levels, surface and ends.
        /// </summary>
        public static WalkwayPlanResult Make(Walkway w, WalkwayType t, double widthMm, CarParkProfile p,
            WalkwayGround g, ICrossingPlanner crossings, Func<double, string> len, double step = Step,
            WalkwayUnit unit = null)
        {
            len ??= (Func<double, string>)(v => v.ToString("0", Inv));
            crossings ??= WalkwayCrossings.Planner;
            // no type of its own: the main seed type
            t ??= WalkwayTypes.SeedOf("wkt-main");
            var r = new WalkwayPlanResult { Name = w == null ? "" : w.Name, TypeName = t.Name, WidthMm = widthMm, Closed = w?.Path?.Closed == true };
            // With no path, fewer than two points or no ground, only the name, type, width and
            // closed flag are filled.
            if (w?.Path == null || w.Path.Pts.Count < 2 || g == null) return r;
            var line = WalkwayLine.Of(w.Path);
            r.Line = line;
            double L = line.Length;
            r.LengthMm = L;
            // A path under 1 mm long gets no runs or crossings.
            if (L < 1) return r;
            // this path's own refuge gaps join the ground's refuges for the plan. Candidates are
            // appended after the existing ones, and the list is restored when the plan ends.
            int grounded = g.Refuges.Count;
            r.RefugeGaps = WalkwayRefuges.Into(g, w, line, widthMm, p, r.CutThrough, len);
            try { return MakeOn(r, w, t, widthMm, p, g, crossings, len, step, unit, line, L); }
            finally { if (g.Refuges.Count > grounded) g.Refuges.RemoveRange(grounded, g.Refuges.Count - grounded); }
        }

        /// <summary>The plan proper, against the grid with this path's refuge candidates in it.</summary>
        static WalkwayPlanResult MakeOn(WalkwayPlanResult r, Walkway w, WalkwayType t, double widthMm, CarParkProfile p,
            WalkwayGround g, ICrossingPlanner crossings, Func<double, string> len, double step, WalkwayUnit unit,
            WalkwayLine line, double L)
        {
            // Runs by class: island (printed polygon), own (a path's, outside one), outside (a
            // footway), bay/aisle (painted)
            var samples = line.Sample(Math.Max(10, step));
            var runs = new List<WalkwayRun>();
            {
                var cls0 = g.At(samples[0].Value, out var i0);
                var first = new WalkwayRun { S0 = 0, Cls = cls0, Island = i0,
                    Flush = WalkwayGround.Flush(cls0) };
                for (int k = 1; k < samples.Count; k++)
                {
                    var cls = g.At(samples[k].Value, out var isl);
                    // The island is compared by reference through object, so two distinct islands
                    // of the same class still start a new run.
                    if (cls != first.Cls || (object)isl != first.Island)
                    {
                        // the boundary, refined: bisect between the two samples
                        double a = samples[k - 1].Key, b = samples[k].Key;
                        // Fourteen halvings shrink the bracket by 2^14 = 16384. With a 100 mm step
                        // that leaves the boundary within about 0.006 mm.
                        for (int round = 0; round < 14; round++)
                        {
                            double m = (a + b) / 2;
                            if (g.At(line.PointAt(m), out var mIsl) == first.Cls && (object)mIsl == first.Island) a = m; else b = m;
                        }
                        first.S1 = (a + b) / 2;
                        runs.Add(first);
                        first = new WalkwayRun { S0 = first.S1, Cls = cls, Island = isl,
                            Flush = WalkwayGround.Flush(cls) };
                    }
                }
                first.S1 = L;
                runs.Add(first);
            }
            r.Runs = runs;

            // A maximal stretch of flush ground (refuge or not) is one flush run; a stretch that
            // touches an aisle counts as aisle.
            var flush = new List<WalkwayRun>();
            for (int k = 0; k < runs.Count; k++)
                if (runs[k].Flush)
                {
                    int e = k;
                    bool aisle = false;
                    // merge the whole flush stretch (runs of the same refuge/not-ness)
                    bool refuge = runs[k].Cls == WalkwayClass.Refuge;
                    // Consecutive flush runs merge while their refuge-ness stays the same, so a
                    // refuge beside an aisle stays its own stretch.
                    while (e < runs.Count && runs[e].Flush && ((runs[e].Cls == WalkwayClass.Refuge) == refuge))
                    { aisle = aisle || runs[e].Cls == WalkwayClass.Aisle; e++; }
                    flush.Add(new WalkwayRun
                    { S0 = runs[k].S0, S1 = runs[e - 1].S1,
                        Cls = aisle ? WalkwayClass.Aisle : runs[k].Cls, Flush = true });
                    // Skips past the runs just merged.
                    k = e - 1;
                }

            double depth = t.CrossingOf(p);

            // Each refuge stretch long enough is a crossing, planned by the crossing layer.
            int span = 0;
            foreach (var b in flush)
            {
                if (b.Cls != WalkwayClass.Refuge) continue;
                // A refuge stretch under 100 mm is not planned as a crossing.
                if (b.Length < Step) continue;
                // the mouth's kind: this crossing's pick, else the path's start kind
                WalkwayEndPick mouth = w.PickAt(span);
                string mouthWord = mouth != null && mouth.TypeWord.Length > 0 ? mouth.TypeWord : StartKind(w, t);
                var mouthSpan = new WalkwayCrossingSpan
                {
                    A = line.PointAt(b.S0), B = line.PointAt(b.S1),
                    WidthMm = Math.Max(depth, widthMm), Kind = mouthWord,
                    WalkwayId = w.Id, Index = span++,
                };
                g.EdgeAt(mouthSpan.A, line.TangentAt(b.S0), Math.Max(depth, widthMm),
                    out LayPt edgeA, out LayPt edgeB);
                mouthSpan.EdgeA = edgeA;
                mouthSpan.EdgeB = edgeB;
                WalkwayCrossingPlan mountPlan = null;
                // A failing crossing layer is noted and replaced by a plan that carries only the
                // kind word, so one crossing cannot stop the whole plan.
                try { mountPlan = crossings.Plan(mouthSpan); }
                catch (Exception ex) { Fault.Note($"WalkwayPlan — the crossing layer did not plan a crossing", ex); }
                r.Crossings.Add(new WalkwayCrossing
                {
                    Span = mouthSpan,
                    Plan = mountPlan ?? new WalkwayCrossingPlan { Kind = WalkwayTypes.CrossingWord(mouthWord) },
                    S0 = b.S0,
                    S1 = b.S1,
                    End = mouth == null ? "" : mouth.IsKerbCut ? "kerbcut"
                        : mouth.IsCutThrough ? "cutthrough" : "",
                });
            }

            // the path's end gaps (at the door / a path it joined)
            var endGaps = w.EndGaps ?? new List<List<LayPt>>();
            // Each point is probed 150 mm either side, clamped to the path, so a point on a gap's
            // border still counts as in it.
            Func<double, bool> inEndGap = s => endGaps.Any(q => CarParkGeom.InPoly(
                line.PointAt(Math.Max(0, s - 150)), q) || CarParkGeom.InPoly(line.PointAt(Math.Min(L, s + 150)), q));

            var cuts0 = KerbCutCells.FromProfile(p);
            // The profile's kerb height is used only when positive.
            double kerbH = p != null && p["kc_kerb_h"] > 0 ? p["kc_kerb_h"] : 150;

            // A raised end is cut where it meets a crossing that asks for a cut (its kerb-cut
            // pick, or with no pick a plan that cuts at its ends) or where it meets other flush
            // ground; never at the path's own end gaps.
            var flushBesides = runs.Where(x => !x.Flush).ToList();
            Func<double, bool> cuttable = s =>
            {
                // A crossing end within 1 mm decides first. Its pick, or its plan with no pick,
                // overrides the end-gap rule.
                var cover = r.Crossings.FirstOrDefault(c => Math.Abs(c.S0 - s) < 1 || Math.Abs(c.S1 - s) < 1);
                if (cover != null) return cover.End == "kerbcut"
                    || (cover.End.Length == 0 && cover.Plan.CutsAtEnds);
                if (inEndGap(s)) return false; // the path's end gap, not flush ground
                return null != flush.FirstOrDefault(f => Math.Abs(f.S0 - s) < 1 || Math.Abs(f.S1 - s) < 1);
            };

            double tact = t.TactileOf(p);
            foreach (var raised in MergeRaised(flushBesides))
            {
                // Ends within 1 mm of the path's own start or end are never cut.
                bool e0 = raised.S0 > 1 && cuttable(raised.S0);
                bool e1 = raised.S1 < L - 1 && cuttable(raised.S1);
                if (!e0 && !e1) continue;
                // The island's own kerb depth wins over the profile's kerb height, which defaults
                // to 150 mm.
                double kh = raised.Island != null && raised.Island.KerbMm > 0 ? raised.Island.KerbMm : kerbH;
                var ends = new List<double>();
                if (e0) ends.Add(raised.S0);
                if (e1) ends.Add(raised.S1);
                // both ends on a stretch too short for two ramps: no cut, a note instead
                if (ends.Count == 2 && raised.Length < 2 * WalkwayRefuges.RampRunMm(p, kh) + cuts0.Behind - 0.5)
                {
                    string who = raised.Cls == WalkwayClass.Island ? $"the {(raised.Island != null ? raised.Island.Fill.ToLowerInvariant() : "")} island"
                        : raised.Cls == WalkwayClass.Outside ? "the footway" : "the path";
                    r.Skipped.Add($"{who} at {len(raised.S0)} along is {len(raised.Length)} along the path; up and over needs "
                        + $"{len(WalkwayRefuges.RampRunMm(p, kh))} + {len(cuts0.Behind)} + {len(WalkwayRefuges.RampRunMm(p, kh))} = "
                        + $"{len(2 * WalkwayRefuges.RampRunMm(p, kh) + cuts0.Behind)} — no cut laid. Cut a Refuge Here… splits it with a "
                        + $"{len(WalkwayRefuges.GapOf(widthMm))} gap at aisle level (your choice; it is never cut by itself)");
                    r.Narrow.Add(line.PointAt((raised.S0 + raised.S1) / 2));
                    continue;
                }
                foreach (double s in ends)
                {
                    // At the run's start the cut looks forward into it, at its end backward.
                    int into = s == raised.S0 ? 1 : -1;
                    // With both ends cut, each cut may use the run less one ramp, leaving room for
                    // the ramp at the other end.
                    var cut = Cut(line, g, s, into, ends.Count == 2 ? raised.Length - WalkwayRefuges.RampRunMm(p, kh) : raised.Length,
                        kh, cuts0, widthMm, len, w.CutOwn);
                    if (cut == null) r.Skipped.Add($"a kerb cut at {len(s)} along: no kerb to lay it on");
                    else if (cut.Result == null || cut.Result.Verdict != "fits")
                        r.Skipped.Add($"{(raised.Cls == WalkwayClass.Island ? "the " + (raised.Island?.Fill.ToLowerInvariant() ?? "") + " island" : raised.Cls == WalkwayClass.Outside ? "the footway" : "the path")} at {len(s)} along: "
                                      + (cut.Result != null ? KerbCutEngine.Line(cut.Result, len) : "the cut does not fit")
                                      + " — not laid");
                    else r.Cuts.Add(cut);
                }
            }

            // A crossing end that is not cut gets a tactile band across the path, laid on the
            // raised side of the crossing.
            foreach (var c in r.Crossings)
            {
                if (c.End == "kerbcut" || (c.End.Length == 0 && c.Plan.CutsAtEnds)) continue;
                foreach (double s in new[] { c.S0, c.S1 })
                {
                    // Crossing ends at the path's own start or end get no band.
                    if (s <= 1 || s >= L - 1) continue;
                    // At S0 the raised side lies behind the crossing, at S1 ahead of it, so the
                    // band always points away from the flush ground.
                    double into = s == c.S0 ? -1 : 1;
                    LayPt at = line.PointAt(s), pn = line.TangentAt(s) * into,
                        across = new LayPt(-pn.Y, pn.X) * (widthMm / 2);
                    // The band spans the path's full width and is the type's tactile depth deep.
                    var q = new List<LayPt> { at - across, at + across, at + across + pn * tact, at - across + pn * tact };
                    r.Tactile.Add(q);
                }
            }
            // the path's end gaps are its end cuts
            foreach (var end in endGaps)
                r.EndCuts.Add(end);
            foreach (var f in runs.Where(x => x.Cls == WalkwayClass.Refuge && x.Length > Step))
            {
                // a refuge at one of the path's end gaps: cut through where the path leaves the island
                if (inEndGap((f.S0 + f.S1) / 2))
                {
                    r.RefugeWords.Add($"cut through at aisle level where the path leaves the island at {len(f.S0)} along: {len(widthMm)} wide, {len(f.Length)} deep (the path comes down along it), the kerb returned along the cut");
                    continue;
                }
                // any other refuge: a tactile band across the gap at each of its ends
                double gap = WalkwayRefuges.GapOf(widthMm);
                foreach (double s in new[] { f.S0, f.S1 })
                {
                    double into = s == f.S0 ? 1 : -1;
                    LayPt at = line.PointAt(s), nrm = line.TangentAt(s) * into,
                        across = new LayPt(-nrm.Y, nrm.X) * (gap / 2);
                    // Each band is capped at half the refuge, so the two bands never overlap.
                    double band = Math.Min(tact, f.Length / 2);
                    r.Tactile.Add(new List<LayPt> { at - across, at + across, at + across + nrm * band, at - across + nrm * band });
                }
                r.RefugeWords.Add($"a refuge {len(gap)} through the island at {len(f.S0)} along"
                    + (widthMm > gap + 0.5 ? $" (the path pinches {len(widthMm)} → {len(gap)})" : ""));
            }

            // Areas are in mm², so dividing by 1e6 gives m². Only fitting cuts are in Cuts, so
            // each has a result.
            r.TactileM2 = r.Tactile.Sum(b => CarParkGeom.Area(b)) / 1e6 + r.Cuts.Sum(c => c.Result.TactileM2);

            // Edge segments on each side of the raised runs, probed just beyond the path's edge.
            double half = widthMm / 2 + 250;
            foreach (int sign in new[] { 1, -1 })
            {
                WalkwayEdge cur = null;
                foreach (var sample in samples)
                {
                    double s = sample.Key;
                    LayPt pt = sample.Value;
                    var run = runs.FirstOrDefault(x => s >= x.S0 - 1e-6 && s <= x.S1 + 1e-6);
                    // Flush ground ends the current edge segment; only raised runs have edges.
                    if (run == null || run.Flush) { if (cur != null) { r.Edges.Add(cur); cur = null; } continue; }
                    LayPt tg = line.TangentAt(s);
                    LayPt perp = new LayPt(-tg.Y, tg.X) * (half * sign);
                    string kind = WalkwayGround.EdgeKind(g.At(pt + perp, out var probeIsl), probeIsl);
                    if (cur != null && cur.Kind == kind) { cur.S1 = s; continue; }
                    // The segment closes at this sample and a new one opens here with the new
                    // kind.
                    if (cur != null) { cur.S1 = s; r.Edges.Add(cur); }
                    cur = new WalkwayEdge { Side = sign, Kind = kind, S0 = s, S1 = s };
                }
                if (cur != null) r.Edges.Add(cur);
            }
            // Edge segments under 50 mm are dropped as slivers.
            r.Edges.RemoveAll(e => e.Length < 50);
            // a strip path has no aisle edges
            if (w.IsStrip) r.Edges.RemoveAll(e => e.Kind == "aisle");

            r.RaisedMm = runs.Where(x => !x.Flush).Sum(x => x.Length);
            // passing places: the width each adds beyond the path, over its length
            double passL = Prof(p, "walk_pass_l", 2000), passW = Prof(p, "walk_pass_w", 1800);
            // Each place adds its length times the width beyond the path. Two places of 2000 ×
            // (1800 − 1200) make 2.4 m²; a path at least as wide as a passing place adds nothing.
            r.PassingM2 = w.Passing.Count * passL * Math.Max(0, passW - widthMm) / 1e6;
            // Raised length times width plus passing area, less the band areas, floored at zero.
            r.PavingM2 = Math.Max(0, r.RaisedMm * widthMm / 1e6 + r.PassingM2 - r.Tactile.Sum(b => CarParkGeom.Area(b)) / 1e6);

            r.Levels = WalkwayLevels.Plan(line, w.Levels, widthMm, p, len);
            // a true-size type gets a surface element per raised stretch
            if (t.TrueSize && unit != null)
                foreach (var raised in RaisedStretches(runs))
                    r.Surface.Add(WalkwaySurface.Make(line.Sub(raised[0], raised[1]), widthMm, unit, t.CurveRule, len));
            // A closed path's two ends are the same point, so both read as reaching itself.
            if (!r.Closed) { r.StartEnd = End(g, line.PointAt(0), w, len); r.EndEnd = End(g, line.PointAt(L), w, len); }
            else r.StartEnd = r.EndEnd = new WalkwayEnd { Reaches = true, Word = "itself (a loop)" };
            return r;
        }

        /// <summary>A positive profile figure, else the default (passing places).</summary>
        static double Prof(CarParkProfile p, string k, double d)
        {
            double x = p == null ? 0 : p[k];
            return x > 0 ? x : d;
        }

        /// <summary>The raised stretches of a path, as maximal along-path spans longer than
        /// 10 mm, the flush runs left out.</summary>
        public static List<double[]> RaisedStretches(IList<WalkwayRun> runs)
        {
            var x = new List<double[]>();
            foreach (var run in runs ?? new List<WalkwayRun>())
            {
                if (run.Flush) continue;
                // Runs within 1 mm of each other join. The previous stretch's end is widened in
                // place.
                if (x.Count > 0 && Math.Abs(x[x.Count - 1][1] - run.S0) < 1.0) x[x.Count - 1][1] = run.S1;
                else x.Add(new[] { run.S0, run.S1 });
            }
            // Stretches of 10 mm or less are dropped.
            return x.Where(s => s[1] - s[0] > 10).ToList();
        }

        /// <summary>
        /// Joins touching raised runs into one; an island run gives the joined run its class
        /// and island.
        /// </summary>
        static List<WalkwayRun> MergeRaised(List<WalkwayRun> raised)
        {
            var result = new List<WalkwayRun>();
            foreach (var run in raised)
            {
                var last = result.Count > 0 ? result[result.Count - 1] : null;
                // Runs within 1 mm join. Any island run gives the joined run its class and island,
                // the last one seen winning.
                if (last != null && Math.Abs(last.S1 - run.S0) < 1.0)
                {
                    last.S1 = run.S1;
                    if (run.Cls == WalkwayClass.Island) { last.Cls = run.Cls; last.Island = run.Island; }
                }
                else result.Add(new WalkwayRun { S0 = run.S0, S1 = run.S1, Cls = run.Cls, Island = run.Island, Flush = false });
            }
            return result;
        }

        /// <summary>One kerb cut for this walkway at path distance s: the engine's site and choice.</summary>
        static WalkwayCut Cut(WalkwayLine line, WalkwayGround g, double s, int into, double depth,
            double kerbH, KerbCutCells cells0, double widthMm, Func<double, string> len,
            IList<KerbCutRecord> ownCuts = null)
        {
            LayPt at = line.PointAt(s), alongp = line.TangentAt(s) * into;
            LayPt n0 = g.KerbDir(at) ?? new LayPt(-alongp.Y, alongp.X);
            // a kerb running nearly along the path: take the path's perpendicular instead
            if (Math.Abs(n0.Dot(alongp)) > 0.95) n0 = new LayPt(-alongp.Y, alongp.X);
            int side = n0.Cross(alongp) > 0 ? 1 : -1;
            var site = new KerbCutSite { At = at, Dir = n0, Side = side,
                FootwayMm = Math.Max(1, depth), KerbMm = kerbH };
            // what is beside each side of the cut: planting, aisle or paving
            LayPt mid = at + alongp * Math.Min(600, depth / 2), perp = new LayPt(-alongp.Y, alongp.X) * (widthMm / 2 + 400);
            var ca = g.At(mid + perp, out var islA);
            var cb = g.At(mid - perp, out var islB);
            var kiA = WalkwayGround.EdgeKind(ca, islA);
            var kiB = WalkwayGround.EdgeKind(cb, islB);
            // Each cut works on a copy, so one cut's choices never change the profile's cells for
            // the next.
            KerbCutCells cells = cells0.Copy();
            string beside;
            // Planting on either side wins over aisle on both sides.
            if (kiA == "planting" || kiB == "planting")
            { cells.Kind = KerbCutKind.OneWay; beside = "planting beside: side walls, no flares"; }
            else if (kiA == "aisle" && kiB == "aisle")
            {
                // aisle on both sides: walkable slopes on three sides
                cells.Kind = KerbCutKind.ThreeSides;
                beside = "a nose open three ways: walkable slopes on three sides";
            }
            else { cells.Kind = KerbCutKind.TwoFlares; beside = "paving beside: people walk across the flares"; }
            // The ramp is held no wider than the path, but never below the cells' minimum.
            if (cells.RampW > widthMm) cells.RampW = Math.Max(cells.WMin, widthMm);
            // a cut of this path's own at this spot is laid with its own settings
            KerbCutRecord own = OwnCut(ownCuts, at);
            // A cut this path already has here keeps its own cells and skips the engine's choice.
            if (own != null)
            {
                var ownCells = own.Cells.Copy();
                var ownResult = KerbCutEngine.Lay(site, ownCells);
                return new WalkwayCut { S = s, Kind = ownCells.Kind, Why = "its own settings (Edit This Kerb Cut…)", Beside = "its own settings", Result = ownResult, Own = true };
            }
            var chosen = KerbCutEngine.Choose(site, cells, len, out var why);
            // When the engine picks another kind, its reason replaces the beside text.
            if (chosen != cells.Kind) { beside = why; cells.Kind = chosen; }
            var result = KerbCutEngine.Lay(site, cells);
            return new WalkwayCut { S = s, Kind = cells.Kind, Why = why, Beside = beside, Result = result };
        }

        /// <summary>The nearest kerb cut of this path within 1.5 m of this spot, if any.</summary>
        public static KerbCutRecord OwnCut(IList<KerbCutRecord> own, LayPt at)
        {
            if (own == null) return null;
            KerbCutRecord best = null;
            // Only cuts strictly under 1500 mm away count; the nearest wins and null entries are
            // skipped.
            double bd = 1500;
            foreach (var k in own)
            {
                if (k == null) continue;
                double d = CarParkGeom.Dist(k.Site.At, at);
                if (d < bd) { bd = d; best = k; }
            }
            return best;
        }

        /// <summary>What a path end runs into (the layer's own ground at the probe).</summary>
        static WalkwayEnd End(WalkwayGround g, LayPt at, Walkway w, Func<double, string> len)
        {
            var q = new WalkwayEnd { At = at };
            // The door counts when within 3000 mm inclusive, checked before other paths and the
            // ground.
            if (g.Door != null && CarParkGeom.Dist(at, g.Door.Value) <= 3000)
            { q.Reaches = true; q.Word = "the door"; q.Cls = WalkwayClass.Own; return q; }
            foreach (var o in g.Others)
                if (CarParkGeom.InPoly(at, o)) { q.Reaches = true; q.Word = "another path"; q.Cls = WalkwayClass.Own; return q; }
            q.Cls = g.At(at, out _);
            switch (q.Cls)
            {
                // Of the ground classes only a footway counts as reaching somewhere.
                case WalkwayClass.Outside: q.Reaches = true; q.Word = "beyond the car park (a footway)"; break;
                case WalkwayClass.Aisle: q.Word = "ends in an aisle: it reaches no door, footway or path"; break;
                case WalkwayClass.Bay: q.Word = "ends in a bay: it reaches no door, footway or path"; break;
                case WalkwayClass.Painted: case WalkwayClass.Island: q.Word = "ends on an island: it reaches no door, footway or path"; break;
                default: q.Word = "ends inside the car park: it reaches no door, footway or path"; break;
            }
            return q;
        }
    }
}
