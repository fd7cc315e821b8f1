using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LandscapeSuite.Core;
using G = LandscapeSuite.Annotation.Tidy.G;

namespace LandscapeSuite.Annotation.Tidy
{
    internal static partial class TE
    {
        // the option the memory chose for most of this group's plants, if at least half of them agree.
        static Opt Inherit(Memory mem, Grp g)
        {
            var ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var t in g.Targets) ids.Add(t.Id);
            var cnt = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<Opt, int>>();
            var keys = new System.Collections.Generic.List<string>();
            foreach (var s in mem.Order)
            {
                int hit = 0;
                // Memory keys are comma-joined plant ids. A key counts once for every plant of
                // this group it names.
                foreach (var id in s.Split(',')) if (ids.Contains(id)) hit++;
                if (hit == 0) continue;
                var op = mem.Groups[s];
                var nm = OptName(op);
                System.Collections.Generic.KeyValuePair<Opt, int> c;
                if (cnt.TryGetValue(nm, out c)) cnt[nm] = new System.Collections.Generic.KeyValuePair<Opt, int>(op, c.Value + hit);
                else { cnt[nm] = new System.Collections.Generic.KeyValuePair<Opt, int>(op, hit); keys.Add(nm); }
            }
            System.Collections.Generic.KeyValuePair<Opt, int>? best = null;
            // Ties keep the first name seen in memory order, because a later count must be
            // strictly greater to replace the best.
            foreach (var s in keys) { var c = cnt[s]; if (best.HasValue && c.Value <= best.Value.Value) continue; best = c; }
            // The share is hits over this group's plant count. A plant named under several
            // remembered groups counts once per group, so it can push the share up. For example, 3
            // hits over 5 plants gives 0.6, and that option is inherited.
            if (best.HasValue && (double)best.Value.Value / ids.Count >= 0.5) return best.Value.Key;
            return null;
        }
        internal static RunRes RunLayout(string layoutId, TidyInput input, TidyOptions o, Memory remember = null)
        {
            if (layoutId == "auto") { var sw0 = Stopwatch.StartNew(); var rAuto = RunAuto(input, o, remember); Tm("Auto (whole)", sw0.ElapsedMilliseconds); return rAuto; }
            var swL = Stopwatch.StartNew();
            var L = ById(layoutId);
            var ctx = MakeCtx(input, o, L.Id != "today");
            var sw = Stopwatch.StartNew();
            L.Run(ctx, ctx.Targets);
            Tm("base " + L.Name + ": lay", sw.ElapsedMilliseconds); sw.Restart();
            // today the generic post-pass is the whole of the tool - nothing to stack or rescue.
            if (L.Id != "today")
            {
                StackPass(ctx, (cc, list) => L.Run(cc, list)); Tm("base " + L.Name + ": stack", sw.ElapsedMilliseconds); sw.Restart();
                Rescue(ctx); Tm("base " + L.Name + ": rescue", sw.ElapsedMilliseconds);
            }
            Tm("layout " + L.Name, swL.ElapsedMilliseconds);
            return new RunRes { Layout = L.Id, C = ctx };
        }
        // one layout, two runs sharing the one lay. The layout lays once; the No-stack run
        // goes on with stack + rescue, and the stacked run starts from a snapshot of the
        // state right after the lay and does its own stack + rescue.
        internal static void RunLayoutBoth(string layoutId, TidyInput input, TidyOptions oNo, TidyOptions oStack,
            out RunRes rNo, out RunRes rStack)
        {
            var L = ById(layoutId);
            bool labels = L.Id != "today";
            var ctx = MakeCtx(input, oNo, labels);
            L.Run(ctx, ctx.Targets);
            // The bubble and segment lists are copied and the tags are cloned, so the stack and
            // rescue passes of the No-stack run cannot change what the stacked run starts from.
            // Rails and Rows are shared by reference.
            var state = new Snap { B = new List<Bub>(ctx.Bubbles.L), S = new List<Seg>(ctx.Segs.L),
                T = ctx.Tags.ConvertAll(t => t.Clone()), Rails = ctx.Rails, Rows = ctx.Rows };
            if (labels) { StackPass(ctx, (cc, list) => L.Run(cc, list)); Rescue(ctx); }
            rNo = new RunRes { Layout = L.Id, C = ctx };
            // the stacked copy starts from the snapshot (the tags were cloned into it, so the
            // No-stack run's changes do not reach it).
            var ctxS = MakeCtx(input, oStack, labels);
            ctxS.Bubbles.Reset(state.B);
            ctxS.Segs.Reset(state.S);
            ctxS.Tags.Clear(); ctxS.Tags.AddRange(state.T);
            ctxS.Rails = state.Rails; ctxS.Rows = state.Rows;
            if (labels)
            {
                StackPass(ctxS, (cc, list) => L.Run(cc, list));
                Rescue(ctxS);
            }
            rStack = new RunRes { Layout = L.Id, C = ctxS };
        }
        // every Auto base at one moment, on separate threads - they share nothing. Each
        // thread gets its own copies of the options, cancelled through a shared flag.
        // Returns the bases' results; the scoring and the group pass then run on this thread.
        static Based LayBasesAtOnce(TidyInput input, TidyOptions o, TidyOptions asPicked, bool e, bool dense)
        {
            int n = AutoKeys.Length;
            var res = new Based { R = new RunRes[n], P = new RunRes[n], Ok = new bool[n] };
            var errs = new Exception[n];
            var flag = new Flag();
            Func<bool> cancel = () => flag.On;
            var clock = Clock();
            // build every copy of the options on this thread, one per base.
            var mine = new TidyOptions[n];
            var picked = new TidyOptions[n];
            for (int k = 0; k < n; k++)
            {
                // Each task gets its own options copy, because the runs would otherwise share one
                // Cancel and one set of settings across threads.
                mine[k] = With(o, e, null);
                mine[k].Cancel = cancel;
                picked[k] = asPicked.Copy(); picked[k].Cancel = cancel;
            }
            var tasks = new Task[n];
            for (int i = 0; i < n; i++)
            {
                int k = i;
                tasks[k] = Task.Factory.StartNew(() =>
                {
                    Join(clock);
                    try
                    {
                        var id = ByKey(AutoKeys[k]).Id;
                        Action run = () =>
                        {
                            if (dense && o.Gather && !Late())
                            {
                                RunRes rb, rp;
                                RunLayoutBoth(id, input, mine[k], picked[k], out rb, out rp);
                                res.P[k] = rp; res.R[k] = rb;
                            }
                            else res.R[k] = RunLayout(id, input, mine[k]);
                        };
                        // the first base always lays - Auto is never without a result because
                        // the budget ran out. The rest race the budget.
                        if (k == 0) { run(); res.Ok[k] = true; }
                        else res.Ok[k] = Within(run, Late);
                    }
                    catch (Exception ex) { errs[k] = ex; }
                    finally { End(); }
                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            // not Task.WaitAll() alone: the caller's Cancel is polled while the bases run,
            // so it is honoured mid-pass.
            while (!Task.WaitAll(tasks, 50))
                if (!flag.On && o.Cancel != null && o.Cancel()) flag.On = true;
            // the task copies were for the running only - the steps after are the main
            // thread's and follow the caller's own Cancel.
            for (int k = 0; k < n; k++) { mine[k].Cancel = o.Cancel; picked[k].Cancel = asPicked.Cancel; }
            // A cancel is checked before any base error, so a cancelled run always reports as
            // cancelled.
            if (flag.On) throw new OperationCanceledException();
            foreach (var ex in errs) if (ex != null) throw (ex is OperationCanceledException) ? ex
                : new InvalidOperationException("an Auto base failed: " + ex.Message, ex);
            // Once one base after the first misses the budget, every later base is marked not done
            // as well. The serial loop breaks at the first miss, so the parallel result stops at
            // the same place.
            for (int k = 1; k < n; k++) if (!res.Ok[k]) { for (int j = k + 1; j < n; j++) res.Ok[j] = false; break; }
            return res;
        }
        // Auto: every base layout (with E-W grouping where Group is on), scored on the plan
        // plus, where it is measured, the steadiness. The best base re-lays the plan, then
        // each group of plants tries the other bases and a change is kept only where it lifts
        // the score. If the changed whole ends up below the best base's score, the base is
        // returned instead.
        static RunRes RunAuto(TidyInput input, TidyOptions o0, Memory mem)
        {
            var o = With(o0, null, false);
            bool e = o.Group;
            bool[] es = e ? new[] { true } : new[] { false };
            // the steadiness comparison is skipped at a big plan or where it is switched off.
            bool skipSteady = input.Targets.Count > BigPlan || !o.Steadiness;
            // the stacked pass only runs where there is a big tree: a plant whose crown holds
            // this many plants.
            var ctx0 = MakeCtx(input, With(o, false, null), true);
            bool dense = o0.Stack && Masses(ctx0.Crowns.L, ctx0.D).Exists(mm => mm.Core >= StackMin);
            var asPicked = With(o0, e, null);
            var rTop = new Dictionary<string, RunRes>(System.StringComparer.Ordinal);
            var pickedRuns = new Dictionary<string, RunRes>(System.StringComparer.Ordinal);
            double? topF = null;
            Opt best = mem != null ? mem.U : null;
            if (best == null)
            {
                double bestScore = 0;
                // the bases laid in parallel where no steadiness is measured, there is one
                // E-W setting and more than one core.
                Based pre = (skipSteady && es.Length == 1 && Environment.ProcessorCount > 1) ? LayBasesAtOnce(input, o, asPicked, es[0], dense) : null;
                int ti = -1;
                foreach (var key in AutoKeys)
                {
                    foreach (bool band in es)
                    {
                        ti++;
                        // The first base has no best yet, so it always lays. This means best is
                        // never null after the loop.
                        if (best != null && Late()) break;
                        var inpO = With(o, band, null);
                        RunRes r = null;
                        Action lay = () =>
                        {
                            if (dense && o.Gather && !Late())
                            {
                                // one lay, both runs: rTop holds the No-stack one (what the
                                // score uses), pickedRuns the stacked one.
                                RunRes rNo, rStak;
                                RunLayoutBoth(ByKey(key).Id, input, inpO, asPicked, out rNo, out rStak);
                                pickedRuns[ByKey(key).Id] = rStak;
                                r = rNo;
                            }
                            else r = RunLayout(ByKey(key).Id, input, inpO);
                        };
                        if (pre != null)
                        {
                            // ti counts key and band pairs in the same order the parallel pass
                            // filled its arrays. This holds only while es has exactly one entry,
                            // and pre is built only in that case.
                            if (!pre.Ok[ti]) break; // the budget runs out the same place the serial pass's Late() would stop it
                            r = pre.R[ti];
                            if (pre.P[ti] != null) pickedRuns[ByKey(key).Id] = pre.P[ti];
                        }
                        else if (best == null) lay();
                        else if (!Within(lay, Late)) break;
                        Stab st = null;
                        if (!skipSteady && !Late() && !Within(() => st = Stability(ByKey(key).Id, input, inpO, 3, r), Late)) st = null;
                        // Once a best exists, a base that cannot be scored for steadiness stops
                        // the search. This keeps a plan-only score from being compared with scores
                        // that include steadiness.
                        if (best != null && !skipSteady && st == null) break;
                        rTop[OptName(new Opt { Key = key, E = band })] = r;
                        double sc = ScoreOf(r.C, r.Tags, st).Total;
                        // The 1e-9 margin stops a tie from displacing an earlier base, so the
                        // earlier key in AutoKeys wins on an equal score.
                        if (best == null || sc > bestScore + 1e-9) { best = new Opt { Key = key, E = band }; bestScore = sc; }
                    }
                }
                topF = bestScore;
            }
            double? fTop = topF;
            // the printed settings run verbatim: Group as the best was scored and Stack as
            // the yard set it; the floor is the best of those runs' scores.
            if (topF.HasValue && o.Gather && !Late())
            {
                // With a big tree, the floor is rebuilt from the verbatim runs alone. It falls
                // back to topF only if none of them finished.
                if (dense) { fTop = null; }
                foreach (var verbatimId in (dense ? new[] { "close", "rows", "rails", "same", "today" } : new[] { "today" }))
                {
                    if (Late()) break;
                    RunRes rv = null;
                    // a stacked run already made above is used as it is.
                    if (!pickedRuns.TryGetValue(verbatimId, out rv)
                        && !Within(() => rv = RunLayout(verbatimId, input, asPicked), Late)) break;
                    Stab sfS = null;
                    if (!skipSteady && !Within(() => sfS = Stability(verbatimId, input, asPicked, 3, rv), Late)) break;
                    double sc = ScoreOf(rv.C, rv.Tags, sfS).Total;
                    fTop = fTop.HasValue ? Math.Max(fTop.Value, sc) : sc;
                }
                if (!fTop.HasValue) fTop = topF;
            }
            // out of time before the group pass was tried: the top base goes out as found.
            RunRes rbase;
            if (mem == null && Late() && rTop.TryGetValue(OptName(best), out rbase) && rbase != null)
            { rbase.Layout = "auto"; rbase.Floor = fTop; rbase.Memory = new Memory { U = best }; rbase.Pick = "base " + OptName(best) + ", out of time before the groups were tried"; return rbase; }
            var others = ctx0.Targets;
            if (best.E)
            {
                others = GroupSame(ctx0, ctx0.Targets);
                // The E-W grouping adds its wire lines to ctx0 before the base lays again, so that
                // lay sees the same obstacles as the scored run.
                foreach (var t in others) if (t.Wire != null) foreach (var w in t.Wire) AddLine(ctx0, w, t.Id, true);
            }
            RunRes base0_;
            if (mem == null && rTop.TryGetValue(OptName(best), out base0_) && base0_ != null)
            {
                var sw = Stopwatch.StartNew();
                // This lay only has to rebuild ctx0 for the group pass. If it runs out of time,
                // the stored base run is returned unchanged.
                bool bOk = Within(() => ByKey(best.Key).Run(ctx0, others), Late);
                Tm("auto: base laid again", sw.ElapsedMilliseconds);
                if (!bOk)
                { base0_.Layout = "auto"; base0_.Floor = fTop; base0_.Memory = new Memory { U = best }; base0_.Pick = "base " + OptName(best) + ", out of time before the groups were tried"; return base0_; }
            }
            else ByKey(best.Key).Run(ctx0, others);
            // second pass: the groups, merged where one tag spans several of them.
            var sw2 = Stopwatch.StartNew();
            var groups = FindGroups(ctx0, ctx0.Targets);
            Tm("auto: find groups (" + groups.Count + ")", sw2.ElapsedMilliseconds);
            var gOf = new Dictionary<string, int>(System.StringComparer.Ordinal);
            for (int i = 0; i < groups.Count; i++) foreach (var t in groups[i].Targets) gOf[t.Id] = i;
            var parent = new int[groups.Count]; for (int i = 0; i < parent.Length; i++) parent[i] = i;
            Func<int, int> root = i => Root(parent, i);
            Func<TTag, List<string>> group = t =>
            {
                // A tag with no group of its own that is not an area carries the plants it owns.
                // Its groups are then merged so that one tag never spans two groups.
                if (!gOf.ContainsKey(t.Id) && t.Target.Kind != "area") return new List<string>(t.Target.Own);
                return new List<string> { t.Id };
            };
            foreach (var t in ctx0.Tags)
            {
                if (t.Kept) continue;
                var ids = group(t);
                var idx = new List<int>();
                foreach (var id in ids) { int gi; if (gOf.TryGetValue(id, out gi)) idx.Add(gi); }
                // Union-find: every group the tag touches is linked to the root of its first
                // group.
                for (int i = 1; i < idx.Count; i++) parent[root(idx[i])] = root(idx[0]);
            }
            var order2 = new List<int>(); var merged = new Dictionary<int, Grp>();
            for (int i = 0; i < groups.Count; i++)
            {
                int r = root(i);
                Grp m;
                if (!merged.TryGetValue(r, out m)) { m = new Grp { Kind = groups[i].Kind }; merged[r] = m; order2.Add(r); }
                m.Targets.AddRange(groups[i].Targets);
                // A merged group takes the kind of the part that has more plants than the rest so
                // far. On a tie, the earlier kind stays.
                if (groups[i].Targets.Count > m.Targets.Count - groups[i].Targets.Count) m.Kind = groups[i].Kind;
            }
            groups = order2.ConvertAll(r => merged[r]);
            foreach (var t in ctx0.Tags)
            {
                if (t.Kept) continue;
                var ids = group(t);
                var first0 = ids[0];
                // A tag is filed under the group of its first plant. If that plant belongs to no
                // group, the tag stays unassigned.
                var g3 = groups.Find(x => x.Targets.Exists(q => q.Id == first0));
                if (g3 != null) g3.Ids.Add(t.Id);
            }
            Func<Grp, double> top = g => { double m1 = double.NegativeInfinity; foreach (var t in g.Targets) m1 = Math.Max(m1, t.Y); return m1; };
            Func<Grp, double> left = g => { double m1 = double.PositiveInfinity; foreach (var t in g.Targets) m1 = Math.Min(m1, t.X); return m1; };
            // by rank of kind, then larger first, then top to bottom, then left to right.
            G.StableSort(groups, (a, b) =>
            {
                int c = RankOf(a.Kind).CompareTo(RankOf(b.Kind)); if (c != 0) return c;
                c = b.Targets.Count.CompareTo(a.Targets.Count); if (c != 0) return c;
                c = top(b).CompareTo(top(a)); if (c != 0) return c;
                return left(a).CompareTo(left(b));
            });
            Func<double> scoreNow = () => ScoreOf(ctx0, ctx0.Tags, null).Total;
            var mem1 = new Memory { U = best }; int improved = 0;
            foreach (var g in groups)
            {
                ctx0.Check();
                var sig = GroupSig(g);
                Opt inh = mem != null ? Inherit(mem, g) : null;
                g.Choice = best;
                // When time runs out, each remaining group still gets the base choice stored, so
                // the memory covers every group.
                if (Late()) { Remember(mem1, sig, best); continue; }
                if (inh != null && SameOpt(inh, best)) { Remember(mem1, sig, best); continue; }
                // the options to try: the memorised one, or every other base
                bool hasOC = e && g.Targets.Count > 1 && GroupSame(ctx0, g.Targets).Exists(t => t.Kind == "group");
                var cands = new List<Opt>();
                if (inh != null) cands.Add(inh);
                else
                    foreach (string m in AutoKeys)
                        foreach (bool opW in (hasOC ? (IEnumerable<bool>)new[] { true } : new[] { best.E }))
                        { var cOp = new Opt { Key = m, E = opW }; if (!SameOpt(cOp, best)) cands.Add(cOp); }
                double curCl = scoreNow();
                // This group's tags are taken out before the trials, so each candidate lays into
                // the space they left. Each trial is rolled back to that state.
                var keep = TakeOut(ctx0, g.Ids);
                Opt bestOp = null; double bestOpClose = 0;
                foreach (var cOp in cands)
                {
                    if (Late()) break;
                    var md = Mark(ctx0);
                    var tw2 = Stopwatch.StartNew();
                    RunOption(ctx0, g.Targets, cOp);
                    Tm("group try " + cOp.Key, tw2.ElapsedMilliseconds); tw2.Restart();
                    double sF = scoreNow();
                    Tm("group score", tw2.ElapsedMilliseconds);
                    Rollback(ctx0, md);
                    // a memorised choice may score up to 1 lower; a new one must gain more than 0.5.
                    double bar = inh != null ? curCl - 1 : curCl + 0.5;
                    if (sF > bar && (bestOp == null || sF > bestOpClose)) { bestOp = cOp; bestOpClose = sF; }
                }
                if (bestOp != null)
                {
                    var old5 = new HashSet<string>(System.StringComparer.Ordinal);
                    foreach (var t in ctx0.Tags) old5.Add(t.Id);
                    // g.Ids is rebuilt from the tags that appear only after the winning lay, so
                    // later steps know which tags belong to this group.
                    RunOption(ctx0, g.Targets, bestOp); g.Ids = new HashSet<string>(System.StringComparer.Ordinal); foreach (var t in ctx0.Tags) if (!old5.Contains(t.Id)) g.Ids.Add(t.Id); g.Choice = bestOp; improved++;
                }
                else PutBackInPlace(ctx0, keep);
                Remember(mem1, sig, g.Choice);
                }
            RunRes lTop;
            // Nothing changed and no steadiness or E-W work altered ctx0, so the stored base run
            // matches it and skips the extra stack and rescue.
            if (improved == 0 & skipSteady && !best.E && mem == null && !Late() && rTop.TryGetValue(OptName(best), out lTop) && lTop != null)
            { lTop.Layout = "auto"; lTop.Floor = fTop; lTop.Memory = mem1; lTop.Pick = "base " + OptName(best) + ", no group changed"; return lTop; }
            var sw3 = Stopwatch.StartNew();
            StackPass(ctx0, (cc, l2) => ByKey(best.Key).Run(cc, l2)); Tm("auto: stack", sw3.ElapsedMilliseconds); sw3.Restart();
            Rescue(ctx0); Tm("auto: rescue", sw3.ElapsedMilliseconds);
            var res = new RunRes { Layout = "auto", C = ctx0, Memory = mem1, Floor = fTop };
            res.Pick = "base " + OptName(best) + (improved > 0 ? ", " + improved + " group" + (improved > 1 ? "s" : "") + " changed" : ", no group changed");
            // the group pass must not end below the top base's own score: if it does, the
            // top base goes out instead and its choice is remembered for every group.
            Stab lastSt = null;
            // The memory passed in is reused as is. The floor check runs only on a fresh Auto run
            // that still has time.
            if (mem == null && topF.HasValue && !Late() && (skipSteady || Within(() => lastSt = Stability("auto", input, o, 3, res), Late)) && ScoreOf(ctx0, ctx0.Tags, lastSt).Total < topF.Value)
            {
                RunRes topRun;
                // The base run may be missing when the plan came from memory. In that case it is
                // laid fresh with the best option.
                if (!rTop.TryGetValue(OptName(best), out topRun)) topRun = RunLayout(ByKey(best.Key).Id, input, With(o, best.E, null));
                topRun.Layout = "auto"; topRun.Floor = fTop; topRun.Memory = new Memory { U = best };
                foreach (var gg in groups) Remember(topRun.Memory, GroupSig(gg), best);
                topRun.Pick = "base " + OptName(best) + ", " + improved + " change" + (improved > 1 ? "s" : "") + " dropped (less steady)";
                return topRun;
            }
            return res;
        }
        static void Remember(Memory m, string sig, Opt op)
        {
            if (!m.Groups.ContainsKey(sig)) m.Order.Add(sig);
            m.Groups[sig] = op;
        }
        // the order in which group kinds are taken; an unknown kind ranks 1.
        static int RankOf(string kind)
        {
            int v;
            // A null kind is looked up as the empty string rather than throwing.
            if (!Rank.TryGetValue(kind ?? "", out v)) return 1;
            return v;
        }
        static string First(HashSet<string> s) { foreach (var x in s) return x; return null; }

        // the probes: plants spread along the plan, one, two or three of them, never a fixed one.
        static List<TidyTarget> StabilityProbes(TidyInput input, int count)
        {
            var kept = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var fx in input.Fixed ?? new List<TidyFixed>()) kept.Add(fx.TargetId);
            // sorted along a slanted line, ties by id, so the picks are the same each run.
            var cand = input.Targets.FindAll(t => t.Kind == TidyKind.Target && !kept.Contains(t.Id));
            cand.Sort((a, b) =>
            {
                // Sorting along x + 0.37y spreads the picks across both axes. Ties by ordinal id
                // keep the order the same from run to run.
                double ds = a.X + 0.37 * a.Y - (b.X + 0.37 * b.Y);
                if (ds == 0) return string.CompareOrdinal(a.Id, b.Id);
                return ds.CompareTo(0);
            });
            var probes = new List<TidyTarget>();
            foreach (double f in count == 2 ? new[] { 0.3, 0.7 } : (count == 1 ? new[] { 0.5 } : new[] { 0.2, 0.5, 0.8 }))
            {
                if (cand.Count == 0) break;
                // For example, with 11 candidates and count 3, the indices are 2, 5 and 8. With
                // few candidates the picks can repeat, and duplicates are dropped, so fewer probes
                // may come back.
                var p = cand[(int)Math.Round((cand.Count - 1) * f, MidpointRounding.AwayFromZero)];
                if (!probes.Contains(p)) probes.Add(p);
            }
            return probes;
        }

        internal static Stab Stability(string layoutId, TidyInput input, TidyOptions o, int count,
            RunRes bas)
        {
            // Without a base run, one is laid here. Its memory then fixes the group choices, so
            // the moved runs differ only by the shift.
            if (bas == null) bas = RunLayout(layoutId, input, o);
            var mem = bas.Memory;
            return StabilityOf(inp => RunLayout(layoutId, inp, o, mem).Tags, input, count, bas.Tags);
        }
        // reports a step's time to the test seam, if one listens.
        internal static void Tm(string what, long ms) { var h = TestSeam.TidyTiming; if (h == null) return; try { h(what, ms); } catch { } }
        internal static Stab StabilityOf(Func<TidyInput, List<TTag>> run, TidyInput input, int count,
            List<TTag> baseTags)
        {
            Tm("steadiness: " + count + " more runs follow", 0);
            // A tag counts as moved only if it shifts more than half of K. Tags on or owned by the
            // probe plant are ignored, since they are expected to move.
            double allow = 0.5 * input.K;
            var baseBy = new Dictionary<string, TTag>(System.StringComparer.Ordinal);
            foreach (var t in baseTags) baseBy[t.Id] = t;
            double moved = 0, others = 0; int probes = 0;
            foreach (var p in StabilityProbes(input, count))
            {
                double[] d = ProbeMove(input, p);
                if (d == null) continue;
                var inp = new TidyInput
                {
                    Targets = input.Targets.ConvertAll(t => t.Id == p.Id ? Shifted(t, d) : t),
                    Crowns = input.Crowns.ConvertAll(cr => cr.Id == p.Id ? new TidyCrown
                    { Id = cr.Id, X = cr.X + d[0], Y = cr.Y + d[1], R = cr.R } : cr),
                    KeepOff = input.KeepOff, Hatches = input.Hatches, Covers = input.Covers,
                    Existing = input.Existing, Fixed = input.Fixed, Bounds = input.Bounds, K = input.K, M = input.M, O = input.O
                };
                var got = new Dictionary<string, TTag>(System.StringComparer.Ordinal);
                foreach (var t in run(inp)) got[t.Id] = t;
                Func<TTag, bool> near = t => t.Id == p.Id || (t.Target != null && t.Target.Own.Contains(p.Id));
                foreach (var kv in baseBy)
                {
                    var b = kv.Value;
                    if (near(b) || b.Kept) continue;
                    others++;
                    TTag o2;
                    // A base tag missing from the moved run counts as moved. So does a new tag
                    // that appears only in the moved run.
                    if (!got.TryGetValue(kv.Key, out o2) || G.Dist(b.X, b.Y, o2.X, o2.Y) > allow) moved++;
                }
                foreach (var kv in got)
                    if (!baseBy.ContainsKey(kv.Key) && !near(kv.Value)) moved++;
                probes++;
            }
            // The counts are averaged over the probes that really moved. With no usable probe, all
            // are 0 and Probes is 0.
            return new Stab { Moved = probes > 0 ? moved / probes : 0, Others = probes > 0 ? others / probes : 0, Probes = probes };
        }
        static double[] ProbeMove(TidyInput input, TidyTarget p)
        {
            // The shift is two steps of M, with 1 used when M is not positive. For example, with M
            // 0.5 the plant moves 1 unit. The first direction that keeps the crown inside the
            // bounds and clear of keep-off rings is used.
            var b = input.Bounds; double step = input.M > 0 ? input.M : 1;
            foreach (var d in new[] { new[] { 2.0, 0.0 }, new[] { -2.0, 0.0 }, new[] { 0.0, 2.0 }, new[] { 0.0, -2.0 } })
            {
                double nx = p.X + d[0] * step, ny = p.Y + d[1] * step;
                if (nx - p.R < b.X0 || nx + p.R > b.X1 || ny - p.R < b.Y0 || ny + p.R > b.Y1) continue;
                bool bad = false;
                foreach (var ring in input.KeepOff ?? new List<Pt[]>())
                    if (G.PointInPoly(nx, ny, ring) || G.PolyDist(nx, ny, ring) < p.R) { bad = true; break; }
                if (!bad) return new[] { d[0] * step, d[1] * step };
            }
            // A plant with no free direction gives no probe and is skipped.
            return null;
        }
        static TidyTarget Shifted(TidyTarget t, double[] d)
        {
            return new TidyTarget { Id = t.Id, Code = t.Code, Kind = t.Kind, X = t.X + d[0], Y = t.Y + d[1], R = t.R,
                Rings = t.Rings, Members = t.Members, Wire = t.Wire };
        }
    }
}
