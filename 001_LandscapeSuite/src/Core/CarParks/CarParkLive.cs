using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Walkways;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// The Car Parks engine's front end: the search (best way first, alternatives later) and the
    /// re-lay that keeps what the designer had.
    /// </summary>
    public static class CarParkLive
    {
        /// <summary>The plain search: every grid + way, best first. The backstop when nothing else fits.</summary>
        public static CarParkResult Lay(CarParkSpec spec, CarParkProfile p)
        {
            return Lay(spec, p, CancellationToken.None);
        }

        // How many logical processors the search runs on: all but two, so the rest stay free for
        // the host application, and never fewer than one.
        // UI priority: the threads the search/relay runs on drop to
        // BelowNormal, so the parking work yields the CPU to the host
        // application and its canvas. Same maths either way; the host's
        // normal-priority threads always win the processor.
        internal static ParallelOptions Fair(CancellationToken ct)
        {
            return new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 2),
                CancellationToken = ct
            };
        }
        internal static T Low<T>(Func<T> f)
        {
            var t = System.Threading.Thread.CurrentThread;
            var old = t.Priority;
            try
            {
                t.Priority = System.Threading.ThreadPriority.BelowNormal;
                return f();
            }
            finally
            {
                try { t.Priority = old; } catch { }
            }
        }


        /// <summary>
        /// Every way that lays (an angle, a family, the better offsets) runs on its own task — the ways
        /// share nothing, so they run together. The shortlist and each way's verdict are then assembled in
        /// the order the jobs were queued, so the chosen way and its bay totals do not depend on timing.
        /// </summary>
        public static CarParkResult Lay(CarParkSpec spec, CarParkProfile p, CancellationToken ct)
        {
            // With no spec there is nothing to queue, so the plain search takes it.
            if (spec == null) return CarParkBest.Lay(spec, p);
            var ctx = CarParkBest.Context(spec, p, out var why);
            if (ctx == null) return new CarParkResult { Spec = spec, Profile = p, Refusal = why };
            CarParkLayouts.Ring(ctx);
            // Set before any job runs, because the jobs read the context at the same time. Necks
            // are added once, at the end, by NecksOn.
            ctx.DeferNecks = true;

            var jobs = new List<Func<CarParkLayout>>();
            // An angle of -1 asks for the whole ladder of angles; any other value lays that angle
            // alone.
            var ladder = spec.Angle == -1 ? CarParkSpec.Angles : new[] { spec.Angle };
            foreach (var th in CarParkBest.Directions(ctx.Site.Outer))
                foreach (var ang in ladder)
                {
                    // Copies of the loop variables are taken per job, because the lambdas run
                    // later on other threads and must each see their own values.
                    var th2 = th;
                    var ang2 = ang;                          // fixed per job
                    // Three phases per angle. An angle of 90 or more tries the one-way layout both
                    // with and without a loop; smaller angles always loop.
                    for (var ph = 0; ph < 3; ph++)
                        foreach (var loop in ang >= 90 ? new[] { false, true } : new[] { true })
                        {
                            var ph2 = ph;
                            var loop2 = loop;
                            jobs.Add(() => CarParkLayouts.OneWay(ctx, th2, ang2, loop2, ph2));
                        }

                    for (var ph = 0; ph < 2; ph++)
                    {
                        var ph2 = ph;
                        jobs.Add(() => CarParkLayouts.Zones(ctx, th2, ang2, ph2));
                    }
                }
            // Every way lays on its own task (ctx.DeferNecks: the inner depth-search budgets stand
            // down). laid[] holds the outcome of job i; the shortlist + verdict below walk it in
            // the original enqueue order.
            var laid = new CarParkLayout[jobs.Count];
            // Each job writes only its own slot, so no lock is needed, and the slots keep the
            // enqueue order whatever order the tasks finish in.
            Parallel.For(0, jobs.Count, Fair(ct), i => { laid[i] = Low(jobs[i]); });

            var lays = new List<CarParkLayout>();
            // Only a group with two or more layouts tied on the bay count goes forward to be
            // shaded; a lone best is never measured here. Grouping by angle and name keeps each
            // angle's ways apart.
            foreach (var grp in laid.Where(L => L != null && L.Ok)
                                     .GroupBy(L => L.Angle + "|" + L.Name))
            {
                var max = grp.Max(x => x.C.All);

                var shortlist = grp.Where(x => x.C.All == max).ToList();
                if (shortlist.Count > 1) lays.AddRange(shortlist);
            }

            Parallel.ForEach(lays, Fair(ct), L =>
            {
                // A shade below zero means not yet measured. Measuring ahead here, in parallel,
                // saves Pick from measuring each tied layout in turn.
                if (L.Shade < 0) Low(() => { CarParkShade.Measure(ctx.Site, L, p["crown"]); return 0; });
            });

            var parts = new List<CarParkResult>();
            foreach (var ang in ladder)
            {
                var r = new CarParkResult { Spec = spec, Profile = p, Site = ctx.Site };
                var here = laid.Where(L => L != null && L.Angle == ang).ToList();
                r.Tried = here.Count;

                var byName = new Dictionary<string, List<CarParkLayout>>();
                var order = new List<string>();
                foreach (var L in here)
                {
                    if (!byName.TryGetValue(L.Name, out var l)) { byName[L.Name] = l = new List<CarParkLayout>(); order.Add(L.Name); }
                    l.Add(L);
                }

                foreach (var nm in order)
                {
                    var laid2 = byName[nm].Where(x => x.Ok).ToList();
                    var w = new CarParkWay { Name = nm, Family = byName[nm][0].Family };
                    if (laid2.Count == 0)
                    {
                        w.Why = byName[nm][0].Why; r.Ways.Add(w); continue;
                    }

                    var best = Pick(ctx, laid2);
                    w.Ok = true; w.Bays = best.C.All; w.Shade = best.Shade; w.Why = best.Way; w.Layout = best;
                    r.Ways.Add(w);
                }

                var okWays = r.Ways.Where(x => x.Ok).ToList();
                if (okWays.Count == 0) { r.Refusal = "nothing fits this outline"; parts.Add(r); continue; }

                var one = Pick(ctx, okWays.Where(x => x.Family == "one").Select(x => x.Layout).ToList());
                var zone = Pick(ctx, okWays.Where(x => x.Family == "zones").Select(x => x.Layout).ToList());
                // The zones family wins only with strictly more bays; on a tie the one-way layout
                // is kept.
                var bestLay = zone != null && (one == null || zone.C.All > one.C.All) ? zone : one;
                // The kept layout must carry a shade even when it had no rival to be measured
                // against.
                if (bestLay.Shade < 0) CarParkShade.Measure(ctx.Site, bestLay, p["crown"]);
                r.Kept = bestLay;
                parts.Add(r);
            }

            var res = Merge(spec, p, parts);
            // Cancellation is checked before the neck pass so a search that has been replaced
            // stops before its most costly step.
            ct.ThrowIfCancellationRequested();            // a superseded search does not pay for its necks
            // Kept may be null here. Which nulls NecksOn skips is its own rule.
            CarParkCount.NecksOn(ctx, res.Ways.Select(w => w.Layout).Concat(new[] { res.Kept }), ct);
            if (res.Kept == null)
            {
                // The refusal names up to three distinct causes, taken in the order the ways were
                // listed.
                var causes = res.Ways.Select(x => x.Why).Where(x => !string.IsNullOrEmpty(x))
                                .Distinct().Take(3).ToList();
                res.Refusal = "nothing fits this outline: " + (causes.Count > 0 ? string.Join("; ", causes) : "no bay fits");
            }
            return res;
        }

        /// <summary>Among equals: the larger bay, then the shadier.</summary>
        private static CarParkLayout Pick(CarParkContext c, List<CarParkLayout> ls)
        {
            if (ls == null || ls.Count == 0) return null;
            // Ties are broken only among layouts with the highest bay count.
            var max = ls.Max(x => x.C.All);
            var best = ls.Where(x => x.C.All == max).ToList();
            if (best.Count == 1) return best[0];
            foreach (var b in best) if (b.Shade < 0) CarParkShade.Measure(c.Site, b, c.P["crown"]);
            var keep = best[0];
            // A layout replaces the keeper only when it is shadier by more than 1e-9, so on
            // near-equal shade the earliest listed layout stays. This keeps the choice stable
            // across runs.
            foreach (var b in best) if (b.Shade > keep.Shade + 1e-9) keep = b;
            return keep;
        }

        /// <summary>Keeps the bigger finished layout; the record lists every angle's way.</summary>
        internal static CarParkResult Merge(CarParkSpec spec, CarParkProfile p, IList<CarParkResult> parts)
        {
            var r = new CarParkResult { Spec = spec, Profile = p };
            var lays = new List<CarParkLayout>();
            foreach (var part in parts) if (part != null)
            {
                r.Tried += part.Tried;
                if (r.Site == null) r.Site = part.Site;
                // When two angles share a way name, each angle's entry is listed.
                foreach (var w in part.Ways) if (!r.Ways.Contains(w)) r.Ways.Add(w);
                if (part.Kept != null) lays.Add(part.Kept);
                else if (string.IsNullOrEmpty(r.Refusal)) r.Refusal = part.Refusal;
            }
            if (lays.Count == 0)
            {
                if (string.IsNullOrEmpty(r.Refusal)) r.Refusal = "nothing fits this outline";
                return r;
            }
            // At least one layout was kept, so any refusal from a single angle is cleared.
            r.Refusal = "";

            // Sorted by most bays, then the one-way family ahead of zones, then the shadier. For
            // example, 120 bays one-way comes before 120 bays zones, which comes before 118 bays
            // of either.
            lays.Sort((a, b) =>
            {
                var c = b.C.All.CompareTo(a.C.All);
                if (c != 0) return c;
                if (a.Family != b.Family) return a.Family == "one" ? -1 : 1;
                return b.Shade.CompareTo(a.Shade);
            });
            var kept = lays[0];
            // A designer's force — the planner's "design a car park to
            // this" names a family — keeps that family's best way, bays or
            // no bays: the width was asked for, and a shortfall is the
            // designer's call to make, not the engine's.
            if (!string.IsNullOrEmpty(spec.Force))
            {
                var one = r.Ways.Where(x => x.Ok && x.Name == spec.Force).OrderByDescending(x => x.Bays).FirstOrDefault();
                // The forced way wins only when it laid. If it failed, the best layout by bay
                // count stays.
                if (one != null && one.Layout != null) kept = one.Layout;
            }
            if (kept.Shade < 0 && r.Site != null) CarParkShade.Measure(r.Site, kept, p["crown"]);
            r.Kept = kept;
            // Reference equality marks the single way that owns the kept layout.
            foreach (var w in r.Ways) w.Kept = object.ReferenceEquals(w.Layout, kept);
            foreach (var w in r.Ways) if (w.Layout != null) { w.Shade = w.Layout.Shade; }
            // Ways that laid come first, each group ordered by most bays.
            r.Ways.Sort((a, b) => a.Ok != b.Ok ? (a.Ok ? -1 : 1) : b.Bays.CompareTo(a.Bays));

            // The runner-up is taken from a different family when there is one, so the margin
            // compares rival approaches. Otherwise it is the next way of any family.
            var runner = r.Ways.FirstOrDefault(x => x.Ok && !x.Kept && x.Family != kept.Family)
                      ?? r.Ways.FirstOrDefault(x => x.Ok && !x.Kept);
            // Margin is the kept layout's bays minus the runner-up's; for example, 124 kept
            // against 119 gives 5. It can be negative when a forced way is kept.
            if (runner != null) { r.RunnerUp = runner.Name; r.Margin = kept.C.All - runner.Bays; }
            return r;
        }

        /// <summary>One way, laid, on a result's frame: how the dialog re-lays a chosen layout.</summary>
        internal static CarParkLayout LayWay(CarParkSpec spec, CarParkProfile p,
            string family, double theta, int angle, bool loop, int phase,
            out CarParkContext c, out string why)
        {
            c = CarParkBest.Context(spec, p, out why);
            if (c == null) return null;
            CarParkLayouts.Ring(c);
            CarParkLayout L;
            if (family == "zones") L = CarParkLayouts.Zones(c, theta, angle, phase);
            else
            {
                // Below 90 degrees the way always loops, matching the search. If phase 2 fails,
                // the layout is tried again at phase 0.
                L = CarParkLayouts.OneWay(c, theta, angle, angle >= 90 ? loop : true, phase);
                if (L == null && phase == 2)
                    L = CarParkLayouts.OneWay(c, theta, angle, angle >= 90 ? loop : true, 0);
            }
            if (L == null) { why = "that way does not lay on this outline"; return null; }
            if (!L.Ok) { why = L.Why; return null; }
            return L;
        }

        private static string FamilyOf(string layoutName)
        {
            // Layout names that begin "Zones" belong to the zones family; every other name, and
            // null, counts as one-way.
            return (layoutName ?? "").StartsWith("Zones", StringComparison.Ordinal) ? "zones" : "one";
        }

        /// <summary>
        /// Re-lays a car park keeping the designer's word: the way they picked is laid first and every
        /// alternative is lined up beside it. What was dragged apart, moved aside, given a walkway, is
        /// the designer's and is not thrown away.
        /// </summary>
        public static CarParkResult Relay(CarParkSpec spec, CarParkProfile p, CarParkRecord rec,
            CarParkEdits edits, List<string> said)
        {
            edits = edits ?? new CarParkEdits();
            said = said ?? new List<string>();
            // The screens are copied into a new list so the spec does not share its list with the
            // edits.
            if (spec != null) spec.Screens = new List<LayPt>(edits.Screens);
            double crownMm = edits.CrownMm > 0 ? edits.CrownMm : p["crown"];

            bool wayLoop = rec != null && rec.Loop;
            // The designer's dead-end choice overrides what the record held.
            if (edits.DeadEnds == "loop") wayLoop = true;
            else if (edits.DeadEnds == "head") wayLoop = false;

            CarParkContext ctx = null;
            string why = "";
            var kept = rec == null ? null
                : LayWay(spec, p, FamilyOf(rec.Layout), rec.ThetaDeg, rec.Angle, wayLoop, rec.Phase,
                         out ctx, out why);

            CarParkResult res;
            if (kept == null)
            {
                if (rec != null)
                    said.Add(rec.Layout + " no longer lays here (" + why + ") — the best way is laid instead.");
                // The retry clears Force so the fresh search cannot return to the way that just
                // failed.
                var fresh = spec.Copy();
                fresh.Force = "";
                var lay = Lay(fresh, p);
                if (lay.Kept == null) return lay;
                kept = lay.Kept; res = lay;
                // Lay builds its context internally and does not return it, so the edits need a
                // new context from the same spec.
                ctx = CarParkBest.Context(spec, p, out why);
                if (ctx == null) return res;
            }
            else
            {
                res = new CarParkResult { Spec = spec, Profile = p, Site = ctx.Site, Kept = kept, Tried = 1,
                                          RunnerUp = "", Margin = 0 };
                res.Ways.Add(new CarParkWay { Name = kept.Name, Family = kept.Family,
                    Bays = kept.C.All, Ok = true, Kept = true, Layout = kept, Why = kept.Way });
            }

            var paths = KeepWalks(res, edits, said);
            // KeepWalks can replace res.Kept with a grown layout, so the local reference is
            // refreshed before the edits are applied to it.
            kept = res.Kept;                                  // KeepWalks resizes the laid line as well

            ApplyEdits(ctx, kept, p, edits, said);
            CarParkWalkway.MarkPaths(kept, paths);
            // Shade is reset so Measure recomputes it with the crown the edits may have set.
            kept.Shade = -1;
            CarParkShade.Measure(ctx.Site, kept, crownMm);
            // The bays and shade are copied from each layout, because the edits and walkways
            // changed them after the ways were listed.
            foreach (var w in res.Ways)
            {
                w.Bays = w.Layout != null ? w.Layout.C.All : w.Bays;
                w.Shade = w.Layout != null ? w.Layout.Shade : w.Shade;
            }
            return res;
        }

        /// <summary>
        /// Walkways that meet a kept way's line are fitted in as parkable lanes (<see cref="CarParkWalkway"/>),
        /// so the relay keeps the spine where the bays have gone; walkway placeholders become walkways
        /// with the next free name. Returns the lanes.
        /// </summary>
        public static List<CarParkWalkPath> KeepWalks(CarParkResult res, CarParkEdits edits, List<string> said)
        {
            var keep = new List<CarParkWalkPath>();
            if (res == null || res.Kept == null || edits == null || (edits.Walks.Count == 0 && edits.WalkPaths.Count==0 && edits.Walkways.Count==0)) return keep;
            var kept = res.Kept;
            // Quads drawn as walks are turned into paths, then placeholders, then named walkways.
            // The source lists are emptied at each step so a second relay does not convert them
            // twice.
            foreach (var q in edits.Walks) { var cp=CarParkWalkPath.FromQuad(q); if (cp!=null) edits.WalkPaths.Add(cp);}
            edits.Walks = new List<List<LayPt>>();
            int placeholders=0;
            foreach (var d in edits.WalkPaths) if (d!=null && d.Ok)
            {
                    var wp=Walkways.Walkway.FromPlaceholder(d,1);
                    // Each name is chosen after the previous walkway was added, so placeholders
                    // converted in one pass get distinct names.
                    wp.Name=Walkways.Walkway.NextName(edits.Walkways); edits.Walkways.Add(wp); placeholders++;
            }
            edits.WalkPaths=new List<CarParkWalkPath>();
            if (placeholders>0 && said!=null) said.Add(placeholders+" walkway placeholder"+(placeholders==1?" is":"s are")+" now "+(placeholders==1?"a walkway":"walkways")+" (WK1): the same line and width, with a surface, edging, crossings and kerb cuts by its type.");
            var site = res.Spec != null ? res.Spec.Site : null;
            var types = WalkwayTypes.Known;
            var live = new List<Walkway>();
            foreach (var wk in edits.Walkways)
            {
                if (wk == null || wk.Path == null || wk.Path.Pts.Count < 2) continue;
                // Strips are kept but give no lanes here.
                if (wk.IsStrip) { live.Add(wk); continue; }            // drawn by its own engine
                if (site != null && site.Count >= 3
                    && !wk.Path.Centre(10).Any(pt => CarParkGeom.InPoly(pt, site)))
                {
                    if (said != null) said.Add(wk.Name + " no longer lies inside the car park's outline — it is dropped.");
                    continue;
                }
                var paths = wk.EnginePaths(types, res.Profile);
                if (paths.Count == 0) continue;                        // lost its constraint
                live.Add(wk);
                keep.AddRange(paths);
            }
            edits.Walkways = live;
            if (keep.Count == 0) return keep;
            int n;
            var grown = CarParkWalkway.ApplyPaths(kept, keep, res.Spec, res.Profile, out n);
            res.Kept = grown;
            foreach (var w in res.Ways)
                if (ReferenceEquals(w.Layout, kept)) { w.Layout = grown; w.Bays = grown.C.All; }
            if (res.Site != null)
                CarParkShade.Measure(res.Site, grown, edits.CrownMm > 0 ? edits.CrownMm : res.Profile["crown"]);
            return keep;
        }

        /// <summary>The shade re-measured: after a crown change, a walkway, or a split of a re-laid way.</summary>
        public static void Shade(CarParkResult res, CarParkLayout L, double crownMm)
        {
            if (res == null || res.Site == null || L == null) return;
            // Shade is set to -1 first to force a fresh measurement. A crown of zero or less falls
            // back to the profile's crown.
            L.Shade = -1;
            CarParkShade.Measure(res.Site, L, crownMm > 0 ? crownMm : res.Profile["crown"]);
        }

        // --- Applying the designer's hand to a fresh layout ---------------------------------------

        /// <summary>
        /// Pulled-in ends first, then the bay types, in suffix order, for as long as they fit together,
        /// then the witness says in plain words what left.
        /// </summary>
        internal static void ApplyEdits(CarParkContext c, CarParkLayout L, CarParkProfile p,
            CarParkEdits e, List<string> said)
        {
            if (e == null || !e.HasEdits) return;

            var gone = new List<string>();
            // Row cuts run before bay types, because a type change lays the units along the cut
            // span.
            foreach (var cut in e.Cuts)
            {
                var r = RowOf(L, cut.Row);
                if (r == null) { said.Add(cut.Row + " is not in this layout any more — its pulled-in end is dropped."); continue; }
                if (r.Curve) { said.Add(cut.Row + " follows the edge — its end is not pulled in."); continue; }
                double u = L.Frame.ToFrame(cut.At).X;
                var units = Units(r);
                // The moved end is clamped so the row's A never passes its B.
                if (cut.End == 1) r.B = Math.Max(r.A, Math.Min(r.B, u));
                else r.A = Math.Min(r.B, Math.Max(r.A, u));
                // The row is re-laid from its start when the start end was cut, so the fixed end
                // stays put.
                Lay(r, units, cut.End == 0, gone, "its end was pulled in");
            }

            // Bay ids are handled in numeric order: "B-9" comes before "B-10". Ids that do not
            // parse go last.
            foreach (var kv in e.BayTypes.OrderBy(k => Num(k.Key)))
            {
                CarParkRow r;
                string now;
                if (!Find(L, kv.Key, out r, out now)) { said.Add(kv.Key + " is not in this layout any more — its type is dropped."); continue; }
                // A bay that already has the asked-for type is left as it is.
                if (now == kv.Value) continue;

                if (r.Curve)
                {
                    // A curved row fans to a radius: the new width does not fit the sweep to the end, and
                    // there is no straight run of units to push along.
                    if (kv.Value == "acc") { said.Add(kv.Key + " is on a fanned row round the edge: an Accessible bay goes on a straight row."); continue; }
                    foreach (var s in r.Slots) if (s.Id == kv.Key) s.T = kv.Value;
                    continue;
                }

                var units2 = Units(r);
                int i = units2.FindIndex(u => u.Id == kv.Key);
                if (i < 0) continue;
                string old = units2[i].T;
                if (kv.Value == "acc")
                {
                    // Accessible takes a zone the row does not have: one side, to the spec's zone width.
                    units2[i] = new Unit { T = "acc", Id = kv.Key, W = p.BayW / L.Sin };
                    // An AccZoneMm of zero or more from the spec is used, including zero, which
                    // adds no zone. A negative value falls back to the profile.
                    double zw = c != null && c.Spec != null && c.Spec.AccZoneMm >= 0 ? c.Spec.AccZoneMm : p["acc_zone"];
                    string side = c != null && c.Spec != null && !string.IsNullOrEmpty(c.Spec.AccZoneSide) ? c.Spec.AccZoneSide : "Right";
                    bool share = c == null || c.Spec == null || c.Spec.AccZoneShare;
                    bool beside = (i + 1 < units2.Count && units2[i+1].T == "zone") || (i > 0 && units2[i-1].T == "zone");
                    // When sharing is on and a zone already sits beside the bay, that zone is
                    // reused instead of a new one being added.
                    if (!(share && beside) && zw > 0)
                    {
                        if (side == "Right" || side == "Both") units2.Insert(i + 1, new Unit { T = "zone", Id = "", W = zw / L.Sin });
                        // Left is inserted after Right, at index i, so both zones land on either
                        // side of the bay.
                        if (side == "Left"  || side == "Both") units2.Insert(i, new Unit { T = "zone", Id = "", W = zw / L.Sin });
                    }
                }
                else
                {
                    units2[i] = new Unit { T = kv.Value, Id = kv.Key, W = r.W };
                    // An Accessible that was steals the zone's room; the zone goes with it — but not the
                    // zone the next Accessible is using.
                    if (old == "acc")
                    {
                        int z = (i + 1 < units2.Count && units2[i+1].T == "zone") ? i + 1
                              : (i > 0 && units2[i-1].T == "zone") ? i - 1 : -1;
                        // The zone is removed only when no other Accessible bay is next to it.
                        if (z >= 0 && !(z + 1 < units2.Count && units2[z+1].T == "acc")
                                   && !(z > 0 && z - 1 != i && units2[z-1].T == "acc"))
                            units2.RemoveAt(z);
                    }
                }
                Lay(r, units2, false, gone, Word(kv.Value) + " bay " + kv.Key + " took its room");
            }

            foreach (var g in gone) said.Add(g);
            e.Gone = gone;
            // The pieces and the counts are rebuilt after the rows change, so the totals match
            // what is drawn.
            CarParkCount.Pieces(c, L);
            CarParkCount.Count(L);
        }

        private static int Num(string id)
        {
            // An id that is null or has no number sorts as int.MaxValue, after every numbered bay.
            return int.TryParse((id ?? "").Replace("B-", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : int.MaxValue;
        }

        public static string Word(string t)
        {
            switch (t) { case "acc": return "the Accessible"; case "ev": return "the EV"; case "fam": return "the Family"; default: return "the Standard"; }
        }

        private static CarParkRow RowOf(CarParkLayout L, string id)
        {
            foreach (var rs in new[] { L.Rows, L.EdgeRows })              // straight rows and the fanned ones
                foreach (var r in rs) if (r.Id == id) return r;
            return null;
        }

        /// <summary>The bay and its current type (an Accessible sits inside an "accg").</summary>
        private static bool Find(CarParkLayout L, string bayId, out CarParkRow row, out string type)
        {
            foreach (var rs in new[] { L.Rows, L.EdgeRows })
                foreach (var r in rs)
                    foreach (var s in r.Slots)
                    {
                        // An "accg" group is searched only through its parts, so the group's own
                        // id never matches.
                        if (s.T == "accg" && s.Parts != null)
                        {
                            foreach (var pr in s.Parts) if (pr.Id == bayId) { row = r; type = "acc"; return true; }
                            continue;
                        }
                        if (s.Id == bayId && BayKinds.Contains(s.T)) { row = r; type = s.T; return true; }
                    }
            row = null; type = null; return false;
        }

        private static List<Unit> Units(CarParkRow r)
        {
            var u = new List<Unit>();
            foreach (var s in r.Slots)
            {
                if (s.T == "accg" && s.Parts != null)
                    foreach (var pr in s.Parts) u.Add(new Unit { T = pr.T, Id = pr.Id, W = pr.Q[1].X - pr.Q[0].X });
                else u.Add(new Unit { T = s.T, Id = s.Id, W = s.Q[1].X - s.Q[0].X });
            }
            return u;
        }

        /// <summary>
        /// Lays a row's units afresh along its fixed end, dropping from the far end whatever no longer
        /// fits and saying what left.
        /// </summary>
        private static void Lay(CarParkRow r, List<Unit> units, bool fromStart, List<string> gone, string because)
        {
            // A row's lean shifts its back edge. The end on the lean side loses the lean from its
            // usable length.
            double lx = r.S < 0 ? r.Lean : 0, hx = r.S > 0 ? r.Lean : 0;
            double start = fromStart ? r.A + r.EndMin + lx
                         : (r.Slots.Count > 0 ? Math.Max(r.Slots[0].Q[0].X, r.A + r.EndMin + lx) : r.A + r.EndMin + lx);
            double end = r.B - r.EndMin - hx;
            Func<double> span = () => { double s = 0; foreach (var u in units) s += u.W; return s; };

            // Units are dropped until the span fits within 1e-6. Standard bays go first, then EV
            // or Family bays, then Accessible bays; zones and islands are never chosen directly.
            while (units.Count > 0 && start + span() > end + 1e-6)
            {
                int i = -1;
                if (fromStart) { for (int k = 0; k < units.Count; k++) if (units[k].T == "bay") { i = k; break; } }
                else for (int k = units.Count - 1; k >= 0; k--) if (units[k].T == "bay") { i = k; break; }
                if (i < 0) { if (fromStart) { for (int k = 0; k < units.Count; k++) if (BayKinds.Contains(units[k].T)) { i = k; break; } } else for (int k = units.Count - 1; k >= 0; k--) if (BayKinds.Contains(units[k].T)) { i = k; break; } }
                if (i < 0) { for (int k = units.Count - 1; k >= 0; k--) if (units[k].T == "acc") { i = k; break; } }
                // If no bay is left but the span still overflows, the loop stops and the row stays
                // too long.
                if (i < 0) break;
                var u = units[i];
                gone.Add((string.IsNullOrEmpty(u.Id) ? "a bay" : u.Id) + " left " + r.Id + " at its " + (fromStart ? "start" : "far end") + ": " + because + ".");
                units.RemoveAt(i);
                if (u.T == "acc")
                {
                    // The accessible's zone goes with it — but not the zone the next accessible is using.
                    int j = Math.Min(i, units.Count - 1);
                    // The zone that followed the removed Accessible bay now sits at its old index.
                    // It is removed unless an Accessible bay follows it.
                    if (j >= 0 && units[j].T == "zone" && !(j + 1 < units.Count && units[j + 1].T == "acc"))
                        units.RemoveAt(j);
                }
                while (units.Count > 0 && units[units.Count - 1].T == "island") units.RemoveAt(units.Count - 1);
                while (units.Count > 0 && units[0].T == "island") units.RemoveAt(0);
            }

            double x = start;
            double bx = r.S * r.Lean;
            var slots = new List<CarParkSlot>();
            for (int k = 0; k < units.Count; k++)
            {
                var u = units[k];
                if (u.T == "acc" || u.T == "zone")
                {
                    var g = new CarParkSlot { T = "accg", Parts = new List<CarParkSlot>() };
                    double x0 = x;
                    // A run of Accessible bays and zones that touch is folded into one "accg"
                    // slot, whose outline covers the whole run.
                    for (; k < units.Count && (units[k].T == "acc" || units[k].T == "zone"); k++)
                    { g.Parts.Add(new CarParkSlot { T = units[k].T, Id = units[k].Id, Q = Para(r, x, units[k].W, bx) }); x += units[k].W; }
                    // k is stepped back one because the outer loop adds one again.
                    k--;
                    g.Q = Para(r, x0, x - x0, bx);
                    slots.Add(g);
                }
                else { slots.Add(new CarParkSlot { T = u.T, Id = u.Id, Q = Para(r, x, u.W, bx) }); x += u.W; }
            }
            r.Slots = slots;
            RowBuilder.SetEnds(r);
        }

        private static List<LayPt> Para(CarParkRow r, double x, double w, double bx)
        {
            return new List<LayPt>
            {
                new LayPt(x, r.Front), new LayPt(x + w, r.Front),
                new LayPt(x + w + bx, r.Back), new LayPt(x + bx, r.Back),
            };
        }

        // --- What is written back to the record ---------------------------------------------------

        /// <summary>
        /// What the dialog writes back: the safety surveys, the narrow stretches, the skip and wide
        /// bends, the rows as laid (bay by bay — a D line can deny a bay the row was laid with), the
        /// ends that pull in, and which dead ends are in this way.
        /// </summary>
        public static void Leave(CarParkEdits e, CarParkSpec spec, CarParkProfile p, CarParkLayout L)
        {
            Entry(spec, p, out var sight, out var cross);
            e.Sight = sight; e.Cross = cross;
            e.Skips = new List<CarParkSkip>(L.Skips);
            e.TightBends = new List<AisleBend>();
            foreach (var b in L.Bends) if (b.Tight)
                e.TightBends.Add(new AisleBend { Kind = b.Kind, R = b.R, Need = b.Need, Tight = true, At = L.Frame.ToWorld(b.At) });

            e.Narrow = CarParkMerge.Left(L, p);

            e.Rows.Clear(); e.RowEnds.Clear();
            foreach (var rs in new[] { L.Rows, L.EdgeRows })                    // straight rows and the fanned ones
                foreach (var r in rs)
                {
                    var ids = new List<string>();
                    foreach (var s in r.Slots)
                    {
                        if (s.T == "accg" && s.Parts != null)
                        {
                            // Only Accessible bays with ids are written back; zones are not.
                            foreach (var pr in s.Parts) if (pr.T == "acc" && pr.Id.Length > 0) ids.Add(pr.Id);
                        }
                        else if (BayKinds.Contains(s.T) && s.Id.Length > 0) ids.Add(s.Id);
                    }
                    if (ids.Count > 0) e.Rows[r.Id] = ids;
                    // Curved rows and empty rows give no ends to pull in.
                    if (r.Curve || r.Slots.Count == 0) continue;
                    double mid = (r.Front + r.Back) / 2;
                    e.RowEnds.Add(new CarParkRowCut { Row = r.Id, End = 0, At = L.Frame.ToWorld(new LayPt(r.A, mid)) });
                    e.RowEnds.Add(new CarParkRowCut { Row = r.Id, End = 1, At = L.Frame.ToWorld(new LayPt(r.B, mid)) });
                }

            e.DeadAt = DeadEnds(L);
            // Only one-way layouts at 90 degrees or more have a head-or-loop choice; the rest
            // record an empty string.
            e.DeadWay = L.Family == "one" && L.Angle >= 90 ? (L.Loop ? "loop" : "head") : "";
        }

        /// <summary>Where a one-way way turns its aisle back on itself: either aisle's open end.</summary>
        public static List<LayPt> DeadEnds(CarParkLayout L)
        {
            var ends = new List<LayPt>();
            var turn = L.Pieces.Where(x => x.Role == "turn").Select(x => CarParkGeom.Centroid(x.Q)).ToList();
            if (turn.Count == 0) return ends;
            foreach (var p in L.Pieces.Where(x => x.Role == "aisle" && x.Q.Count == 4))
            {
                var ctr = new[] { (p.Q[0] + p.Q[3]) * 0.5, (p.Q[1] + p.Q[2]) * 0.5 };
                double width = CarParkGeom.Dist(p.Q[0], p.Q[3]);
                foreach (var end in ctr)
                {
                    // An aisle end counts as a dead end when a turn piece's centroid lies within
                    // the aisle's width plus 6000. Ends within 1000 of one already found are
                    // merged.
                    if (!turn.Any(t => CarParkGeom.Dist(t, end) < width + 6000)) continue;
                    if (!ends.Any(q => CarParkGeom.Dist(q, end) < 1000)) ends.Add(end);
                }
            }
            return ends;
        }

        /// <summary>The same way with no aisle turned back on itself, when it has one: its bays, and the bays a head costs.</summary>
        public static void DeadEndCost(CarParkEdits e, CarParkSpec spec, CarParkProfile p, CarParkLayout L)
        {
            e.DeadN = 0; e.DeadHead = 0; e.DeadLoop = 0;
            if (L == null || L.Family != "one" || L.Angle < 90) return;
            var alt = LayWay(spec, p, "one", L.ThetaDeg, L.Angle, !L.Loop, L.Phase,
                             out _, out _);
            var head = L.Loop ? alt : L;
            var loop = L.Loop ? L : alt;
            if (head == null) return;
            e.DeadN = head.C.DeadEnds;
            if (e.DeadN == 0) return;
            int all = head.C.All + head.C.Turn;     // the head's bays with its turn-around bays counted
            e.DeadHead = head.C.Turn;     // what the turn-around bays cost
            // The loop's cost is the head's bays, counting its turn bays, minus the loop's bays,
            // with a floor of 0. For example, 100 plus 4 against 101 gives 3. -1 means the loop
            // did not lay.
            e.DeadLoop = loop != null ? Math.Max(0, all - loop.C.All) : -1;
        }
        /// <summary>The entry survey as world-coordinate regions: the two triangles and the crossing strip.</summary>
        public static void Entry(CarParkSpec spec, CarParkProfile p,
            out List<LayPt> sight, out List<LayPt> cross)
        {
            sight = new List<LayPt>(); cross = new List<LayPt>();
            if (spec == null || spec.Site == null || spec.Site.Count < 3) return;
            var ea = spec.EntryA; var eb = spec.EntryB;
            var mid = (ea + eb) * 0.5;
            double w = CarParkGeom.Dist(ea, eb);
            // An entry 1 unit wide or less has no direction of its own, so the nearest site edge's
            // direction is used.
            var along = w > 1 ? Borders.BorderGeom.Unit(eb - ea) : EdgeDir(spec.Site, mid);
            var into = new LayPt(-along.Y, along.X);
            var site = new CarParkRegion(spec.Site, null);
            // "Into" is turned to face the site, tested 300 to each side of the entry's middle. It
            // flips only when the inside lies clearly on the other side.
            if (!site.Contains(mid + into * 300) && site.Contains(mid - into * 300)) into = into * -1;

            double sa = p["sight_a"], sb = p["sight_b"], splay = p["splay"], wk = p["walk_w"];
            sight.Add(mid + into * sa);
            sight.Add(mid - along * sb);
            sight.Add(mid + along * sb);
            double h = w / 2;
            var a2 = mid - along * h;
            var b2 = mid + along * h;
            var road = into * -1;
            cross.Add(a2); cross.Add(b2);
            // The crossing strip runs across the entry's width, widened by the splay at each end,
            // and stretches walk_w out towards the road.
            cross.Add(b2 + along * splay + road * wk);
            cross.Add(a2 - along * splay + road * wk);
        }

        /// <summary>Moves the entry, keeping its width, to where a designer pointed on the edge.</summary>
        public static void MoveEntry(CarParkSpec spec, LayPt to)
        {
            double width = CarParkGeom.Dist(spec.EntryA, spec.EntryB);
            var site = spec.Site;
            double best = double.MaxValue;
            var pt = to;
            var along = new LayPt(1, 0);
            for (int i = 0, j = site.Count - 1; i < site.Count; j = i++)
            {
                var a = site[j]; var b = site[i]; var d = b - a;
                double l2 = d.Dot(d);
                if (l2 < 1e-9) continue;
                // The nearest point on each edge is clamped to the segment, and edges of zero
                // length are skipped.
                double t = Math.Max(0, Math.Min(1, (to - a).Dot(d) / l2));
                var p = a + d * t;
                double dist = CarParkGeom.Dist(p, to);
                if (dist < best) { best = dist; pt = p; along = Borders.BorderGeom.Unit(d); }
            }
            spec.EntryA = pt - along * (width / 2);
            spec.EntryB = pt + along * (width / 2);
        }

        private static LayPt EdgeDir(IList<LayPt> site, LayPt pt)
        {
            double best = double.MaxValue;
            var dir = new LayPt(1, 0);
            for (int i = 0, j = site.Count - 1; i < site.Count; j = i++)
            {
                double d = CarParkGeom.SegDist(pt, site[j], site[i]);
                if (d < best) { best = d; dir = Borders.BorderGeom.Unit(site[i] - site[j]); }
            }
            return dir;
        }

        /// <summary>Is a point within the site outline? The home of the rule that a crossing sits inside it.</summary>
        public static bool Inside(IList<LayPt> poly, LayPt pt)
        {
            return poly != null && poly.Count >= 3 && CarParkGeom.InPoly(pt, poly);
        }

        /// <summary>What share of the bays the profile asks for accessible, rounded to the whole bay.</summary>
        public static int AccNeed(int total, CarParkProfile p)
        {
            if (total <= 0) return 0;
            // The count rounds up, with 1e-9 so that exact products do not round up an extra bay;
            // any positive total needs at least one. For example, 50 bays at 0.04 gives 2.
            return Math.Max(1, (int)Math.Ceiling(total * p["acc_share"] - 1e-9));
        }

        private static readonly HashSet<string> BayKinds = new HashSet<string> { "bay", "ev", "fam" };

        /// <summary>One bay or square in a row being re-laid: a bay's id, or a square's size.</summary>
        private sealed class Unit
        {
            public string T;
            public string Id;
            public double W;
        }
    }
}
