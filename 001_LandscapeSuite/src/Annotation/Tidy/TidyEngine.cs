using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using LandscapeSuite.Annotation.Tidy;
using LandscapeSuite.Core;
using SetOut = LandscapeSuite.Core.SetOut;

namespace LandscapeSuite.Annotation.Tidy
{
    /// <summary>
    /// Where the tags go: the Tidy algorithm. The best spot for each tag, weighed against the rest.
    /// </summary>
    public static class TidyEngine
    {
        /// <summary>Entered, left and threads around one run - the caller's trace (null off trace).
        /// Installed by the AutoCAD side so the engine touches no trace file itself.</summary>
        public static Func<TidyInput, IDisposable> Watch;
        /// <summary>
        /// Per thread, so a reuse on one thread never hands back a result laid on another.
        /// </summary>
        [ThreadStatic] private static string _lastKey;
        [ThreadStatic] private static TidyResult _lastRes;
        /// <summary>The telemetry's description of a run: what it was asked to tag. "Tags" for a run with
        /// no input at all.</summary>
        public static string WhatOf(TidyInput input)
        {
            if (input == null) return "Tags";
            if (!string.IsNullOrEmpty(input.What)) return input.What;
            bool coords = false, areas = false, plants = false;
            if (input.Targets != null) foreach (TidyTarget t in input.Targets)
                {
                    if (t == null) continue;
                    if (t.Code == "coord") coords = true;
                    else if (t.Kind == TidyKind.Area) areas = true;
                    else plants = true;
                }
            if (input.Hatches != null && input.Hatches.Count > 0) areas = true;
            if (coords && !areas && !plants) return "Coordinate Tags";
            if (areas && !plants) return "Areas";
            if (plants && !areas) return "Plants";
            return areas && plants ? "Plants and Areas" : "Tags";
        }

        /// <summary>Lay the tags, inside the installed watch when there is one.</summary>
        public static TidyResult Run(TidyInput input)
        {
            IDisposable watch = null;
            var w = Watch;
            // A failing watch is swallowed: the trace must never stop the run.
            if (w != null) { try { watch = w(input); } catch { watch = null; } }
            try { return RunUnwatched(input); }
            finally { if (watch != null) { try { watch.Dispose(); } catch { } } }
        }

        private static TidyResult RunUnwatched(TidyInput input)
        {
            var o0 = input.O ?? new TidyOptions();
            // A layout refused as too far places nothing and carries only the ratio and the
            // ladder's maximum, which TooFar reads back.
            double improbable = TooFarBefore(input); if (improbable > 0)
            {
                var refused = new TidyResult { Layout = TidyLayouts.Normal(o0.Layout), TooFarBefore = improbable };
                if (o0.Ladder != null) refused.Limits.To = o0.Ladder.To;
                return refused;
            }
            // Parallel restarts only for the auto layout with at least two targets; a single
            // target has no order to shuffle.
            if (o0.Restarts > 1 && TidyLayouts.Normal(o0.Layout) == "auto"
                && input.Targets != null && input.Targets.Count > 1) return RunBest(input, o0);
            return Run1(input);
        }

        /// <summary>Several tries at once, each on its own copy of the drawing read back out of its saved
        /// form, every try but the first with the targets, hatches and crowns in a shuffled order. The
        /// caller's cancel stops them all; otherwise the best finished try is handed back, its tags pointing
        /// at the caller's own targets.</summary>
        private static TidyResult RunBest(TidyInput input, TidyOptions o)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            int n = o.Restarts;
            // The drawing, written out once and read back once per try: a try scribbles onto the targets
            // it lays, and the tries must not start from each other's work.
            string saved = TidyDump.Write(input);
            var outs = new TidyResult[n];
            var errs = new Exception[n];
            bool stop = false;
            // Every try shares this flag; only this thread sets it, after the caller's own cancel
            // returns true.
            Func<bool> cancel = () => Volatile.Read(ref stop);      // a stopped try yields
            var tasks = new System.Threading.Tasks.Task[n];
            for (int i = 0; i < n; i++)
            {
                int k = i;
                tasks[k] = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    try
                    {
                        var inp = TidyDump.Read(saved);
                        // Each try runs single-threaded and without restarts, so RunBest never
                        // recurses and tries do not compete for cores.
                        inp.O.Cancel = cancel; inp.O.Enough = o.Enough; inp.O.Restarts = 1; inp.O.Cores = 1;
                        if (k > 0)
                        {   // a different order for each, the first in the order they were asked
                            // Seeded by the try's index, so the same input gives the same shuffles
                            // and the same pick on every run.
                            var r = new Random(k);
                            Shuffle(inp.Targets, r);
                            Shuffle(inp.Hatches, r);
                            Shuffle(inp.Crowns, r);
                        }
                        outs[k] = Run1(inp);
                    }
                    catch (Exception ex) { errs[k] = ex; }
                }, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskCreationOptions.LongRunning,
                   System.Threading.Tasks.TaskScheduler.Default);
            }
            // Polled every 50 ms: the caller's cancel is a function, not a token, so it is asked
            // here and passed on through the shared flag.
            while (!System.Threading.Tasks.Task.WaitAll(tasks, 50))
                if (!stop && o.Cancel != null && o.Cancel()) Volatile.Write(ref stop, true);
            // Once stopped, all tries are dropped, even those that finished.
            if (stop) return new TidyResult { Layout = TidyLayouts.Normal(o.Layout), Stopped = true, Ms = clock.Elapsed.TotalMilliseconds };
            TidyResult best = null;
            for (int i = 0; i < n; i++)
            {
                var r = outs[i];
                if (r != null && !r.Stopped && (best == null || Better(r, best))) best = r;
            }
            if (best == null)
            {
                var first = Array.Find(errs, ex => ex != null);
                // Only when no try finished: an error is rethrown rather than hidden by a fresh
                // run.
                if (first != null) throw first;             // a try failed: its error goes on
                return Run1(input);                         // no try finished: run it on this thread
            }
            // Hand back targets of the caller's, not of a try's private copy.
            var mine = new Dictionary<string, TidyTarget>(StringComparer.Ordinal);
            // The first target with a given id wins; targets with no id keep the copy's object.
            foreach (var t in input.Targets) if (t != null && t.Id != null && !mine.ContainsKey(t.Id)) mine[t.Id] = t;
            foreach (var t in best.Tags) { TidyTarget m; if (t.Target != null && t.Target.Id != null && mine.TryGetValue(t.Target.Id, out m)) t.Target = m; }
            // -1 marks a first try that never finished, and then no comparison is added to the
            // words.
            int firstTouching = outs[0] != null ? outs[0].Tags.FindAll(x => !x.Clear).Count : -1;
            int bestTouching = best.Tags.FindAll(x => !x.Clear).Count;
            // The words say only when a shuffled order beat the order as asked.
            if (!ReferenceEquals(best, outs[0]) && firstTouching >= 0)
                best.Pick += ", another order of " + n + " kept (" + bestTouching + " touching instead of " + firstTouching + ")";
            best.Ms = clock.Elapsed.TotalMilliseconds;
            return best;
        }

        /// <summary>One pass of the polish, on its own copy of the tags: uncrossing, repair, rounds of rip
        /// up, the last resort, a wider rip up, then the tidy, stack, off-area and square passes the options
        /// ask for. The words say what changed. The hand, when given, holds the tags at each settled point.</summary>
        private static List<TTag> Polish(Ctx c, List<TTag> laid, TidyOptions o, int order, InHand hand,
            out string words)
        {
            // A shallow copy: the list is the polish's own, though the tag objects may still be
            // shared with the laying.
            var t = new List<TTag>(laid); words = "";
            if (hand != null) hand.Tags = t;
            Core.TestSeam.TidyPolishTick?.Invoke(c, t, "polish " + order + " begins");
            var sw = System.Diagnostics.Stopwatch.StartNew();

            int frees = o.Uncross ? TE.Uncross(c, t) : 0;
            TE.Tm("polish: uncross", sw.ElapsedMilliseconds); sw.Restart();
            // then one better spot per touching tag
            bool repairLate = false;
            // A repair out of time skips all rip up rounds, which would otherwise start over on
            // the same budget.
            int moved = o.Repair > 0 ? TE.Repair(c, t, o.Repair, order, out repairLate) : 0; // the repair out of time: no rip up after it
            TE.Tm("polish: repair", sw.ElapsedMilliseconds); sw.Restart();
            if (moved > 0 && o.Uncross) frees += TE.Uncross(c, t);
            TE.Tm("polish: uncross again", sw.ElapsedMilliseconds); sw.Restart();

            // The rip up: tags still touching are lifted out and laid again; a round is kept only when it
            // leaves fewer touching, and the rounds stop at the first that does not.
            for (int round = 0; o.RipUp && !repairLate && round < Math.Max(1, o.RipUpRounds); round++)
            {
                // Each round works on a copy, so a round that does not lower the red count leaves
                // t as it was.
                var t2 = new List<TTag>(t);
                if (TE.RipUp(c, t2) == 0) break;
                if (o.Repair > 0) TE.Repair(c, t2, o.Repair, order);
                if (o.Uncross) TE.Uncross(c, t2);
                int reds2 = TE.RedCount(c, t2), reds0 = TE.RedCount(c, t);
                if (reds2 >= reds0) break;                   // lifting them did not make it better: stop lifting
                t = t2;
                if (hand != null) hand.Tags = t;
                words += ", the touching tags lifted and laid again (" + reds2 + " instead of " + reds0 + ")";
            }
            TE.Tm("polish: rip up", sw.ElapsedMilliseconds); sw.Restart();
            Core.TestSeam.TidyPolishTick?.Invoke(c, t, "polish " + order + " after rip up");
            // The last resort: a tag still touching with nothing clear left gets laid on the spot that
            // crosses the fewest areas to reach it.
            if (o.RepairLast > 0)
            {
                int last = TE.LastResort(c, t, o.RepairLast, order);
                if (last > 0)
                {
                    if (o.Uncross) frees += TE.Uncross(c, t);
                    words += ", " + last + " tag(s) with no way out crossed the fewest areas to a clear spot";
                }
            }
            // The wider rip up: the touching tags and their neighbours within the given radius lifted,
            // kept only when that leaves fewer touching.
            if (o.RipUpNear > 0)
            {
                var t2 = new List<TTag>(t);
                if (TE.RipUp(c, t2, o.RipUpNear * c.D) > 0)
                {
                    if (o.Repair > 0) TE.Repair(c, t2, o.Repair, order);
                    if (o.Uncross) TE.Uncross(c, t2);
                    int reds2 = TE.RedCount(c, t2), reds0 = TE.RedCount(c, t);
                    if (reds2 < reds0) { t = t2;
                        if (hand != null) hand.Tags = t;
                        words += ", the touching tags and their neighbours laid again (" + reds2 + " instead of " + reds0 + ")"; }
                }
            }
            // the last passes, over the finished shape: a tidier spot, doubled stack slots parted, leaders
            // moved off other hatches, leaders squared to their row
            if (o.RepairTidy) { int fix = TE.TidyPass(c, t); if (fix > 0) words += ", " + fix + " tag(s) moved to a tidier spot"; }
            if (o.StackFix) { int split = TE.StackFix(c, t); if (split > 0) words += ", " + split + " doubled stack slot(s) parted"; }
            if (o.AcrossPass) { int off = TE.OffOtherAreas(c, t); if (off > 0) words += ", " + off + " leader(s) moved off another hatch"; }
            if (o.SquareRows) { int sq = o.SquareMove ? TE.SquarePass(c, t) : 0; if (sq > 0) words += ", " + sq + " leader(s) squared to their row"; }
            Core.TestSeam.TidyPolishTick?.Invoke(c, t, "polish " + order + " ends");
            // The uncross and repair counts go last, after every later pass has added its words.
            if (frees > 0) words += ", " + frees + " crossing pair(s) traded bubbles";
            if (moved > 0) words += ", " + moved + " touching tag(s) moved to a clear spot";
            return t;
        }

        /// <summary>Finished results compared: the fewest touching tags, then the fewest leaders past or
        /// under the limits, then the higher score.</summary>
        private static bool Better(TidyResult a, TidyResult b)
        {
            // Order of the keys: touching tags first, then leaders past or under the limits, then
            // score; 1e-9 keeps near-equal scores from swapping the pick.
            int ta = a.Tags.FindAll(x => !x.Clear).Count, tb = b.Tags.FindAll(x => !x.Clear).Count;
            if (ta != tb) return ta < tb;
            int pa = a.Limits.Past + a.Limits.Under, pb = b.Limits.Past + b.Limits.Under;
            if (pa != pb) return pa < pb;
            return a.Score > b.Score + 1e-9;
        }

        /// <summary>The plain words of an ordered stop: how many tries finished (none means the tags as
        /// laid were kept).</summary>
        public static string EarlyWords(int tries)
        {
            // Zero or fewer finished tries means the laying itself was kept.
            if (tries <= 0) return "stopped early before a try finished, the tags as laid kept";
            return "stopped early, best of " + tries + (tries == 1 ? " try" : " tries") + " kept";
        }

        /// <summary>Which set of tags to hand back after a stop: the kept one, the hand's latest (when
        /// there is a hand), the best try and the laying, judged one against the other. The words stay only
        /// when the best try is the one chosen.</summary>
        private static List<TTag> KeepTheBest(Ctx c, TidyInput input, List<TTag> laid, List<TTag> kept,
            List<TTag> bestTry, InHand hand, ref string said)
        {
            // The kept set is always a candidate, so with every other entry null the kept one
            // comes back.
            var tops = new List<List<TTag>> { kept };
            if (hand != null && hand.Tags != null) tops.Add(TE.KeepUnbent(c, laid, new List<TTag>(hand.Tags), "the polish"));
            if (bestTry != null && !ReferenceEquals(bestTry, kept)) tops.Add(bestTry);
            if (laid != null && !ReferenceEquals(laid, kept)) tops.Add(laid);
            List<TTag> keep = null; int[] keepKey = null;
            foreach (var top in tops)
            {
                if (top == null) continue;
                var key = Judged(c, input, top);
                // Compared as a key in order: touching, then too close, then too long; on a full
                // tie the earlier candidate stays, so kept beats the hand, which beats the best
                // try, which beats the laying.
                if (keep == null || key[0] < keepKey[0] || (key[0] == keepKey[0] && (key[1] < keepKey[1] || (key[1] == keepKey[1] && key[2] < keepKey[2]))))
                    { keep = top; keepKey = key; }
            }
            if (keep == null) return kept;
            // the words belong to the best try: cleared when another won
            if (!ReferenceEquals(keep, bestTry)) said = null;
            return keep;
        }

        /// <summary>The touching, too-close and too-long counts of one set of tags as they would come out,
        /// the tags with a coordinate text passed apart. Smaller is better, in that order.</summary>
        private static int[] Judged(Ctx c, TidyInput input, List<TTag> tags)
        {
            // Judged on a copy with throwaway limits, so judging never changes the tags or the
            // result's limits.
            var plants = TE.Out(c, new List<TTag>(tags), new TidyLimits());
            TagSpacing.Rules rules; var texts = new List<string>();
            var tt = SetOut.CoordPlan.SpacingTags(input, plants, out rules, out texts);
            var coord = new List<int>();
            for (int i = 0; i < texts.Count; i++) if (texts[i] != null) coord.Add(i);
            var v = TagSpacing.Judge(tt, rules, coord);
            return new[] { v.TouchingCount, v.TooCloseCount, v.TooLongCount };
        }

        /// <summary>
        /// Fisher-Yates: each index swaps with a random one at or below it, giving every order an
        /// equal chance.
        /// </summary>
        private static void Shuffle<T>(List<T> l, Random rnd)
        {
            if (l == null) return;
            for (int i = l.Count - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);
                T x = l[i]; l[i] = l[j]; l[j] = x;
            }
        }

        private static TidyResult Run1(TidyInput input)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var o = input.O ?? new TidyOptions();
            // The ordered stop below clears and restores o.Cancel; both must act on the same
            // object the input carries.
            if (input.O == null) input.O = o;       // the ordered stop sees one options object either way
            var result = new TidyResult { Layout = TidyLayouts.Normal(o.Layout) };
            if (input.Targets == null || input.Targets.Count == 0) return result;
            TE.Begin(o.Seconds, o.Enough);
            try
            {
                var r = TE.RunLayout(result.Layout, input, o);
                TE.Tm("run: the layout", clock.ElapsedMilliseconds);
                // The notes must not keep what the previous run picked.
                TE.NeverNote = null;                                // the clamp notes describe this run's picks, not the last
                var c = r.C;
                TE.Unbend(c);
                var tags = r.Tags;
                result.Pick = r.Pick;
                var cut = new List<string>();

                // Gather the crowded tags; the gated gather says whether the gathered arrangement is kept
                if (result.Layout == "auto" && o.Gather)
                {
                    int ns = 0, nc = 0, nl = 0; bool kept = false; List<TTag> g = null;
                    if (TE.Within(() => g = TE.GatherGated(input, o, r, out kept, out ns, out nc, out nl)))
                    {
                        tags = TE.KeepUnbent(c, new List<TTag>(r.Tags), g, "the gather");
                        result.Crowded = nc;
                        // Stack and no-room counts come only from a kept gather; the crowded count
                        // is reported either way.
                        if (kept) { result.Stacks = ns; result.NoRoom = nl; }
                        TE.Tm("run: through the gather", clock.ElapsedMilliseconds);
                        result.Pick += nc == 0 ? "" : kept ? ", " + nc + " crowded tag(s) gathered"
                            : ", gathering " + nc + " crowded tag(s) would have scored below a fixed layout: left as laid";
                    }
                    else cut.Add("the gather");
                }

                bool outOfTime = false, polished = false;
                int begun = 0;                                      // how many polish tries were started
                int tried = 0, steps = -1;
                var guard = o.Cancel;
                if (result.Layout == "auto")
                {
                    if (o.Uncross || o.Repair > 0)
                    {
                        var laid = new List<TTag>(tags);
                        var hand = new InHand();                    // what each step leaves tags as, for the ordered stop
                        List<TTag> bestTry = null; bool cutShort = false, wayTold = false; string way = null;
                        try
                        {
                            if (o.SquareRows && o.RowComb) // the small shifts of varied leaders, applied to this laying
                            {
                                var t2 = new List<TTag>(laid); int rc = 0;
                                if (TE.Within(() => rc = TE.CombRows(c, t2, true)))
                                { laid = TE.KeepUnbent(c, laid, t2, "the row comb"); if (rc > 0) result.Pick += ", " + rc + " row(s) combed square"; }
                                else cut.Add("the row comb");
                            }
                            int bestReds = int.MaxValue;
                            int nTries = Math.Max(1, o.RepairTries);
                            // Parallel tries only when there is more than one, more than one core,
                            // and not already inside a parallel run, so tries never nest.
                            if (nTries > 1 && TE.CoresOf(o) > 1 && !TE.InPar)   // tries are independent of each other: each polishes its own copy of the same laying
                            {
                                var laid0 = laid;                       // read-only: every try copies it
                                var pp = new List<TTag>[nTries]; var pw = new string[nTries];
                                var notes = new string[nTries];         // the stack note, remembered with its try
                                begun = nTries;
                                bool late;
                                foreach (var ex in TE.AtOnce(c, o, nTries, kk =>
                                {
                                    string w = null; List<TTag> p0 = null;
                                    // A try cut short leaves a null in pp, which the loop below
                                    // counts as cut short.
                                    if (TE.Within(() => p0 = Polish(c, laid0, o, kk, null, out w))) { pp[kk] = p0; pw[kk] = w; }
                                    notes[kk] = TE.StackNote;
                                }, out late))
                                    if (ex != null && !(ex is OperationCanceledException)) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                                int done = 0, lastSeen = 0;
                                for (int k = 0; k < nTries; k++)
                                {
                                    lastSeen = k;
                                    if (pp[k] == null) { cutShort = true; continue; }
                                    done++;
                                    var t2 = TE.KeepUnbent(c, laid, pp[k], "the polish");
                                    var swRed = System.Diagnostics.Stopwatch.StartNew();
                                    int reds = TE.RedCount(c, t2);
                                    TE.Tm("polish: red count", swRed.ElapsedMilliseconds);
                                    if (reds < bestReds) { bestReds = reds; tags = t2; bestTry = t2; way = pw[k]; }
                                    // Zero touching cannot be beaten, so later tries are not
                                    // judged; strict less-than keeps the earliest of equals.
                                    if (reds == 0) break;
                                }
                                // The stack note of the last try looked at, which is the one the
                                // break stopped on.
                                if (notes[lastSeen] != null) TE.StackNote = notes[lastSeen];
                                steps = done;
                                if (cutShort) cut.Add("the polish");
                                if (cutShort || late)
                                {
                                    // a try cut short: the kept tags, the best try and the laying judged against each other
                                    tags = KeepTheBest(c, input, laid, tags, bestTry, null, ref way);
                                    tried = done; polished = true;
                                }
                                // Past the time, the words are added now and the cancel path below
                                // finishes the stop with the choice already made.
                                if (late) { result.Pick += way; wayTold = true; throw new OperationCanceledException(); }
                            }
                            else
                            {
                                for (int k = 0; k < nTries; k++)
                                {
                                    int kk = k; string words = null; List<TTag> p = null;
                                    // Cleared so that a try stopped before Polish first sets the
                                    // hand leaves no earlier try's tags in it.
                                    hand.Tags = null;           // a step cut short leaves nothing a hand could hand back
                                    if (!TE.Within(() =>
                                    {
                                        begun = kk + 1;
                                        p = Polish(c, laid, o, kk, hand, out words);
                                    })) { cut.Add("the polish"); cutShort = true; break; }
                                    hand.Tags = null;           // the step finished: its own result decides from here
                                    p = TE.KeepUnbent(c, laid, p, "the polish");
                                    var swRed = System.Diagnostics.Stopwatch.StartNew();
                                    int reds = TE.RedCount(c, p);
                                    TE.Tm("polish: red count", swRed.ElapsedMilliseconds);
                                    if (reds < bestReds) { bestReds = reds; tags = p; bestTry = p; way = words; }
                                    if (reds == 0) break;
                                }
                            }
                            // Only the sequential path comes here unpolished; the parallel path
                            // has already chosen when it cut short.
                            if (cutShort && begun > 0 && !polished)
                            {
                                // a try cut short: the best of what is in hand, the tries and the laying
                                tags = KeepTheBest(c, input, laid, tags, bestTry, hand, ref way);
                                tried = begun; polished = true;
                            }
                            result.Pick += way;
                            wayTold = true;
                            TE.Tm("run: through the polish", clock.ElapsedMilliseconds);
                            // each pass works on its own copy: one cut short leaves the tags as they were
                            Func<string, Func<List<TTag>, int>, int> did = (what, run) =>
                            {
                                var t2 = new List<TTag>(tags); int n = 0;
                                if (!TE.Within(() => n = run(t2)))
                                { cut.Add(what); return 0; }
                                t2 = TE.KeepUnbent(c, tags, t2, what); tags = t2; return n;
                            };
                            if (o.SquareRows && o.RowCombLast) { // the comb again, after the whole arrangement is set
                                int comb = did("the last row comb", t2 => TE.CombRows(c, t2, !o.RowComb));
                                if (comb > 0) result.Pick += ", " + comb + " row(s) combed square";
                            }
                            if (o.SquareRows && o.RoomFirst) { int rm = did("room first", t2 => TE.RoomFirst(c, t2)); if (rm > 0) result.Pick += ", " + rm + " leader(s) squared near their plant, the tags in the way mirrored or moved"; }
                            if (o.SquareRows && o.LevelLeaders) { int lvl = did("the level pass", t2 => TE.LevelPass(c, t2)); if (lvl > 0) result.Pick += ", " + lvl + " leader(s) made level with their landing"; }
                            if (o.ColumnAlign) { int col = did("the column pass", t2 => TE.ColumnPass(c, t2)); if (col > 0) result.Pick += ", " + col + " column(s) lined up"; }
                            if (o.RepairWhy) TE.LastWhy = TE.Stuck(c, tags) + (o.StackFix ? " | stack fix:" + TE.StackNote : "");
                        }
                        catch (OperationCanceledException)
                        {
                            // With no polish begun there is nothing better than the laying, so the
                            // whole run is stopped.
                            if (begun == 0) throw;              // no try begun: the whole run comes back stopped
                            // Cancel is cleared so that scoring and output below cannot be stopped
                            // halfway; the finally restores it.
                            outOfTime = true; o.Cancel = null;
                            if (!polished)
                            {
                                // Words already added to the pick are not added a second time.
                                var how = wayTold ? null : way;
                                tags = KeepTheBest(c, input, laid, tags, bestTry, hand, ref how);
                                if (!wayTold) result.Pick += how;
                                tried = steps >= 0 ? steps : begun; polished = true;
                            }
                        }
                    }
                }
                try
                {
                    if (cut.Count > 0) result.Cut = string.Join(", ", cut.ToArray());
                    // Once polished, a cut polish is told by the early-stop words rather than by
                    // the time-stop sentence.
                    var hard = polished ? cut.FindAll(what => what != "the polish") : cut;
                    if (polished) { result.StoppedEarly = tried; result.Pick += ", " + EarlyWords(tried); }
                    else if (hard.Count > 0) result.Pick += ", stopped for time before " + string.Join(", ", hard.ToArray()) + " finished (the tags as laid before it)";
                    // The why-not-closer data is kept only for a run that was not stopped.
                    if (o.WhyNear && !outOfTime) { TE.LastCtx = c; TE.LastTags = new List<TTag>(tags); TE.LastNear = TE.WhyNotCloser(c, tags); }
                    TE.Unbend(c, tags);
                    result.Score = TE.ScoreOf(c, tags).Total;
                    result.Tags = TE.Out(c, tags, result.Limits);
                    result.OutOfTime = TE.WasLate();
                }
                finally { o.Cancel = guard; }
                if (outOfTime)
                {
                    // the ordered stop: the finished result rides along as the kept one
                    result = new TidyResult { Layout = result.Layout, Pick = result.Pick, Stopped = true, StoppedEarly = tried, Kept = result };
                }
            }
            catch (OperationCanceledException)
            {
                // A stop before any polish places nothing: the tag list is empty, not null.
                result.Stopped = true; result.Tags = new List<TidyTag>();
            }
            finally { TE.End(); }

            result.Ms = clock.Elapsed.TotalMilliseconds;
            TE.Tm("run: whole", clock.ElapsedMilliseconds);
            return result;
        }

        /// <summary>Turn the app's unit notion - drawing unit size in mm, the plot scale's denominator, the
        /// reporting cell in mm - into the one shared set the engine expects. Never zero.</summary>
        public static TidyUnits Units(double mmPerDu, double plotDen, double cellMm)
        {
            // The negated test also catches NaN as well as zero and negatives, so nothing below
            // divides by zero.
            if (!(mmPerDu > 1e-12)) mmPerDu = 1;
            if (!(plotDen > 1e-12)) plotDen = 1;        // the sheet scale might be 1:1 or unset: then model units are already paper units
            if (!(cellMm > 1e-12)) cellMm = 1;          // the unit this job reports in
            // With 1 mm per unit and 1:200, K is 200 and M is 1000; with metre units (1000 mm), K
            // is 0.2 and M is 1.
            return new TidyUnits {
                MmPerDu = mmPerDu, K = plotDen / mmPerDu, M = 1000.0 / mmPerDu,
                DuPerCell = cellMm / mmPerDu, CellMm = cellMm };
        }

        /// <summary>How many times the placed tags run past a distance that looks like a settings or scale
        /// slip, or 0 when nothing does: a leader longer than ten times the maximum, a leader longer than a
        /// hundred bubbles, or a tag farther than ten times the maximum outside the targets' extent. A run
        /// refused beforehand hands back its own number.</summary>
        public static double TooFar(TidyResult r, TidyInput inp)
        {
            if (r != null && r.TooFarBefore > 0) return r.TooFarBefore;     // a run refused before anything was placed
            if (r == null || inp == null || r.Tags == null || r.Tags.Count == 0) return 0;
            double sca = r.Limits != null && r.Limits.To > 0 ? r.Limits.To : 0;
            if (!(sca > 0)) return 0;
            // where the targets are, the whole of them (a member's bubble reach or an area ring's corners)
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            Action<double, double, double> add = (x, y, rr) =>
            {
                x0 = Math.Min(x0, x - rr); y0 = Math.Min(y0, y - rr);
                x1 = Math.Max(x1, x + rr); y1 = Math.Max(y1, y + rr);
            };
            foreach (var tk in inp.Targets)
            {
                if (tk.Kind == TidyKind.Plant) add(tk.X, tk.Y, tk.R);
                else if (tk.Kind == TidyKind.Group && tk.Members != null) foreach (var m in tk.Members) add(m.X, m.Y, m.R);
                else if (tk.Rings != null) foreach (var ring in tk.Rings) foreach (var p in ring) add(p.X, p.Y, 0);
            }
            // No corner was added, so there is no extent and nothing to measure against.
            if (x0 > x1) return 0;
            var gb = inp.O != null ? inp.O.Bubble : null;
            // The bubble's diameter from the larger half-size; a round bubble uses the half-width
            // only. With no bubble set, it falls back to 8 times K.
            double cell = gb != null && gb.HW > 0 ? 2 * Math.Max(gb.HW, gb.Round ? gb.HW : gb.HH) : 8 * inp.K;
            double hit = 0;
            foreach (var t in r.Tags)
            {
                double len = t.Leader != null ? G.PolyLen(t.Leader) : 0;
                // Against a maximum of 5, a leader of 60 gives 12, more than ten times the
                // maximum.
                if (len > 10 * sca) hit = Math.Max(hit, len / sca);
                // A leader of 100 bubbles reports as ten times too far, so a 2-unit bubble and a
                // 300 leader give 15.
                if (cell > 0 && len > 100 * cell) hit = Math.Max(hit, len / (10 * cell));    // scale slips the ten-x cap misses
                // Distance from the extent's box, zero inside it.
                double dx = Math.Max(0, Math.Max(x0 - t.X, t.X - x1)), dy = Math.Max(0, Math.Max(y0 - t.Y, t.Y - y1));
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d > 10 * sca) hit = Math.Max(hit, d / sca);
            }
            return hit;
        }

        /// <summary>The same slip seen before any work: the median bubble of the targets against ten times
        /// the maximum leader and against a hundred bubble sizes. 0 when nothing looks suspicious.</summary>
        public static double TooFarBefore(TidyInput inp)
        {
            if (inp == null || inp.Targets == null || inp.O == null || inp.O.Ladder == null) return 0;
            double to = inp.O.Ladder.To; if (!(to > 0)) return 0;
            var bubbles = new List<double>();
            foreach (var tk in inp.Targets)
            {
                if (tk == null) continue;
                if (tk.Kind == TidyKind.Plant) bubbles.Add(Math.Max(0, tk.R));
                else if (tk.Kind == TidyKind.Group && tk.Members != null) foreach (var m in tk.Members) bubbles.Add(Math.Max(0, m.R));
            }
            if (bubbles.Count == 0) return 0;
            bubbles.Sort();
            // The lower median: with four bubbles it takes the second smallest.
            double cut = bubbles[(bubbles.Count - 1) / 2];
            var gb = inp.O.Bubble;      // the bubble this job sizes tags by
            double cell = gb != null && gb.HW > 0 ? 2 * Math.Max(gb.HW, gb.Round ? gb.HW : gb.HH) : 8 * inp.K;
            double hit = 0;
            // The ratio is taken against the maximum: a median of 600 against a maximum of 5 gives
            // 120.
            if (cut > 10 * to) hit = cut / to;
            if (cell > 0 && cut > 100 * cell) hit = Math.Max(hit, cut / (10 * cell));
            return hit;
        }

        /// <summary>The sentence for a run refused as too far: how many times too far, and the likely
        /// slip - the drawing's units unlike the project's, a plot scale of 1:1 (never set), both, or
        /// neither. <paramref name="jobUnit"/> is this job's own unit label.</summary>
        public static string TooFarWords(double n, string drawingUnit, string jobUnit)
        {
            return TooFarWords(n, drawingUnit, jobUnit, 0, false);
        }
        public static string TooFarWords(double n, string drawingUnit, string jobUnit, double plotDen, bool before)
        {
            var inv = CultureInfo.InvariantCulture;
            // From 100 up, a whole number; below that, one decimal at most, so 12.34 shows as
            // 12.3.
            string ns = n >= 100 ? Math.Round(n, MidpointRounding.AwayFromZero).ToString("0", inv) : n.ToString("0.#", inv);
            string du = string.IsNullOrEmpty(drawingUnit) ? "?" : drawingUnit;
            string ju = string.IsNullOrEmpty(jobUnit) ? "?" : jobUnit;
            string says = "Nothing placed: the tags " + (before ? "would come out " : "came out ") + ns + " times too far. ";
            bool unitGap = du != "?" && ju != "?" && !string.Equals(du, ju, StringComparison.OrdinalIgnoreCase);
            // A plot scale of exactly 1 is read as never set; 0 means the scale is unknown and is
            // never blamed.
            bool scaleGap = plotDen > 0 && Math.Abs(plotDen - 1.0) < 1e-9;
            if (unitGap && scaleGap) return says + "The drawing's plot scale is 1:1 (never set) and its units ("
                + du + ") are not the project's (" + ju + "): set the scale in Drawings ▸ this drawing ▸ Set Up Once ▸ Scale, "
                + "then check its Unit row there.";
            if (unitGap) return says + "Check the drawing's units (" + du + ") against the project's (" + ju + ").";
            if (scaleGap) return says + "The drawing's plot scale is 1:1: it was never set, and at 1:1 a leader is as short in "
                + "the drawing as on paper. Set the scale in Drawings ▸ this drawing ▸ Set Up Once ▸ Scale (1:200 say), "
                + "then tag again.";
            // Neither slip is seen and the scale is known, so the sentence asks for both values to
            // be checked.
            if (plotDen > 0) return says + "Its units are the project's (" + ju + ") and its plot scale reads 1:"
                + plotDen.ToString("0.##", inv) + ": check in Drawings ▸ this drawing ▸ Set Up Once ▸ Scale that this is the sheet's "
                + "plot scale, and that the plants are drawn at their real size.";
            return says + "Its units are the project's (" + ju + "): check the drawing's plot scale in Drawings ▸ this drawing ▸ Set Up Once ▸ Scale.";
        }

        /// <summary>Run the engine, or hand back the last finished result of this thread when the scope and
        /// the input's fingerprint are the same as then (flagged as reused). A fresh run saves its input
        /// dump first; a stopped run is never remembered.</summary>
        public static TidyResult RunOrReuse(TidyInput input, string scope)
        {
            string key = scope + "#" + Fingerprint(input);
            // A reused result is the same object handed back before, so the Reused flag set here
            // also shows on that earlier reference.
            if (_lastRes != null && _lastKey == key && !_lastRes.Stopped)
            {
                _lastRes.Reused = true;     // a trace's hook can say the run was reused without laying
                return _lastRes;            // same inputs: the last finished result
            }
            TidyDump.Save(input);
            var res = Run(input);
            res.Reused = false;
            // only a finished result is remembered
            if (!res.Stopped) { _lastKey = key; _lastRes = res; }
            else { _lastKey = null; _lastRes = null; }
            return res;
        }

        /// <summary>A FNV-1a hash over the inputs the result depends on: scale, bounds, targets (id, code,
        /// kind, geometry, rings, wires, members, edges, ink), crowns, keep-off, hatches, covers, existing
        /// tags, fixed drops, and the options. Targets count in the order delivered, so a result laid under
        /// one order is never handed back under another.</summary>
        public static string Fingerprint(TidyInput inp)
        {
            ulong h = 1469598103934665603ul;
            // FNV-1a over the eight bytes of each value, low byte first; a null string, list or
            // block mixes its own marker so that null and empty hash apart.
            Action<ulong> mix = v => { for (int i = 0; i < 8; i++) { h ^= (v >> (8 * i)) & 0xFF; h *= 1099511628211ul; } };
            Action<double> d = v => mix(unchecked((ulong)BitConverter.DoubleToInt64Bits(v)));
            // The length goes in before the characters, so a pair of strings split at a different
            // point hashes differently.
            Action<string> s = v => { if (v == null) { mix(0xFEEDul); return; } mix((ulong)v.Length); foreach (char ch in v) mix(ch); };
            Action<bool> b = v => mix(v ? 1ul : 2ul);
            Action<IList<Pt>> P = l => { if (l == null) { mix(3ul); return; } mix((ulong)l.Count); foreach (var p in l) { d(p.X); d(p.Y); } };
            Action<List<Pt[]>> RS = l => { if (l == null) { mix(4ul); return; } mix((ulong)l.Count); foreach (var ring in l) P(ring); };
            if (inp == null) return "0";
            d(inp.K); d(inp.M); d(inp.Bounds.X0); d(inp.Bounds.Y0); d(inp.Bounds.X1); d(inp.Bounds.Y1);
            foreach (var tk in inp.Targets ?? new List<TidyTarget>())
            {
                s(tk.Id); s(tk.Code); mix((ulong)tk.Kind); d(tk.X); d(tk.Y); d(tk.R);
                RS(tk.Rings); RS(tk.Wire);
                if (tk.Members != null) foreach (var m in tk.Members) { s(m.Id); d(m.X); d(m.Y); d(m.R); } else mix(5ul);
                if (tk.Edge != null) { mix(6ul); foreach (var m in tk.Edge) s(m.Id); }
                if (tk.Ink > 0) { mix(7ul); d(tk.Ink); }
            }
            foreach (var cr in inp.Crowns ?? new List<TidyCrown>()) { s(cr.Id); d(cr.X); d(cr.Y); d(cr.R); }
            RS(inp.KeepOff);
            foreach (var ha in inp.Hatches ?? new List<TidyHatch>()) { s(ha.Id); s(ha.Code); RS(ha.Rings); }
            if (inp.Covers != null && inp.Covers.Count > 0) { mix(8ul); foreach (var co in inp.Covers) { s(co.Id); RS(co.Rings); } }
            foreach (var ex in inp.Existing ?? new List<TidyExisting>()) { d(ex.X0); d(ex.Y0); d(ex.X1); d(ex.Y1); RS(ex.Lines); }
            foreach (var f in inp.Fixed ?? new List<TidyFixed>()) { s(f.TargetId); d(f.X); d(f.Y); }
            var o = inp.O ?? new TidyOptions();
            s(o.Layout); b(o.Group); s(o.Side); d(o.Landing); d(o.LandMin); d(o.LandMax); d(o.TagGap); d(o.Corridor);
            b(o.Stack); b(o.Gather); b(o.OffPlants); b(o.Steadiness); d(o.Seconds);
            b(o.MakeRoom); mix((ulong)o.AreaSpots);
            if (o.Bubble != null) { d(o.Bubble.HW); d(o.Bubble.HH); d(o.Bubble.Dy); b(o.Bubble.Round); } else mix(6ul);
            var lad = o.Ladder;
            // A missing angle is hashed as -1, so an unset angle and an explicit -1 share a
            // fingerprint.
            if (lad != null) { d(lad.Pref); d(lad.From); d(lad.To); mix((ulong)lad.Tries); d(lad.Angle.GetValueOrDefault(-1)); b(lad.Never); d(lad.Coarse); d(lad.Fine); b(lad.Tightest); b(lad.Mix); mix((ulong)lad.MaxTries); } else mix(7ul);
            if (o.Clumps != null) { d(o.Clumps.Ratio); d(o.Clumps.Split); mix((ulong)o.Clumps.Min); } else mix(8ul);
            return h.ToString("x16");
        }

        // ----------------------------------------------------------------- auto split

        /// <summary>Cut the drawing's rings into n slabs along the longer side of their extent (side by side
        /// when wider than tall, else stacked): each ring clipped to the slab, a ring the cut leaves with
        /// fewer than three points dropped, an empty slab dropped. The whole, as one slab, when n is one or
        /// less or nothing is left.</summary>
        public static List<List<Pt[]>> Slices(List<Pt[]> rings, int n)
        {
            var one = new List<List<Pt[]>> { rings };
            if (n <= 1 || rings == null || rings.Count == 0) return one;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var ring in rings)
                foreach (var p in ring)
                { x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X); y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y); }
            // Ties go side by side: a square extent is cut along x.
            bool vertical = (x1 - x0) >= (y1 - y0);
            double lo = vertical ? x0 : y0, span = vertical ? x1 - x0 : y1 - y0;
            var outl = new List<List<Pt[]>>();
            for (int k = 0; k < n; k++)
            {
                // With lo 0, span 30 and n 3, the slabs are 0 to 10, 10 to 20 and 20 to 30; a
                // shared edge belongs to both neighbours.
                double a = lo + span * k / n, b = lo + span * (k + 1) / n;
                var slab = new List<Pt[]>();
                foreach (var ring in rings)
                {
                    // Two half-plane clips, the lower bound kept at or above and the upper at or
                    // below.
                    var clipped = Clip(Clip(new List<Pt>(ring), vertical, a, true), vertical, b, false);
                    if (clipped.Count >= 3) slab.Add(clipped.ToArray());
                }
                if (slab.Count > 0) outl.Add(slab);
            }
            // Every slab empty: the whole comes back as one slab.
            return outl.Count > 0 ? outl : one;
        }

        /// <summary>Sutherland Hodgman cut of a ring against one line: keep the side where the coordinate along
        /// the split axis is at least (keepGE) or at most the line.</summary>
        private static List<Pt> Clip(List<Pt> poly, bool alongX, double v, bool keepGE)
        {
            var o = new List<Pt>();
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                double av = alongX ? a.X : a.Y, bv = alongX ? b.X : b.Y;
                bool inA = keepGE ? av >= v : av <= v, inB = keepGE ? bv >= v : bv <= v;
                if (inA) o.Add(a);
                // Never divides by zero: inA differing from inB means av and bv lie on opposite
                // sides of v.
                if (inA != inB) { double t = (v - av) / (bv - av); o.Add(new Pt(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t)); }
            }
            return o;
        }

        // ----------------------------------------------------------------- ladder shaping (pure helpers)

        public static double ReachOf(IList<Pt> leader, double anchorR)
        {
            double len = 0;
            // Starts at the second point, so the first segment is left out of the reach; the
            // anchor radius is taken off the rest and the result is never below zero.
            for (int i = 1; i + 1 < leader.Count; i++) len += G.Dist(leader[i], leader[i + 1]);
            return Math.Max(0, len - anchorR);
        }

        public static void Judge(double stub, double land, bool stacked, double from, double to, double landMax, double tol, double ltol,
            out double reach, out bool under, out bool past, out bool landPast)
        {
            landPast = land > landMax + ltol;
            // Unstacked, only the stub counts and the landing is judged on its own.
            if (!stacked) { reach = stub; under = reach < from - tol; past = reach > to + tol; return; }
            reach = stub + land;
            // An overstretched landing is not counted in the reach; only the stub can run past,
            // and it is never called under.
            if (landPast) { under = false; past = stub > to + tol; return; }
            under = reach < from - tol; past = reach > to + tol;
        }

        /// <summary>The amber heading line the outcome split prints: the phrasing carries the how far and how
        /// many, so the two lines (leaders vs landings) can't contradict each other. Null when nothing's amber.</summary>
        public static string LimitsLine(TidyLimits l, double perUnit, string u, double k)
        {
            if (l == null || !l.Any) return null;
            var inv = CultureInfo.InvariantCulture;
            Func<double, string> fmt = v => (v * perUnit).ToString("0.##", inv) + " " + u;
            var parts = new List<string>();
            if (l.Past > 0) parts.Add(l.Past + " leader" + (l.Past > 1 ? "s run" : " runs") + " past your " + fmt(l.To) + " maximum (longest " + fmt(l.PastLongest) + "): shown amber");
            if (l.Under > 0) parts.Add(l.Under + " leader" + (l.Under > 1 ? "s are" : " is") + " under your " + fmt(l.From) + " minimum (shortest " + fmt(l.UnderShortest) + "): shown amber");
            // Landing lengths are divided by k to report in millimetres; with k zero the landing
            // line is left out.
            if (l.LandPast > 0 && k > 0) parts.Add(l.LandPast + " landing" + (l.LandPast > 1 ? "s" : "") + " stretched to reach " + (l.LandPast > 1 ? "their stacks" : "its stack") + ", longest "
                + ((l.LandLongest - l.LandTo) / k).ToString("0.#", inv) + " mm past your " + (l.LandTo / k).ToString("0.#", inv) + " mm");
            return string.Join(" · ", parts.ToArray());
        }

        private sealed class InHand
        {
            public List<TTag> Tags;
        }
    }
}
