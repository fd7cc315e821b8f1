using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    /// <summary>
    /// The tidy engine. This part holds the Never Bend It guards, the parallel job runner, and the repair and rip-up
    /// passes that move red tags to spots that touch fewer other tags.
    /// </summary>
    internal static partial class TE
    {
        #region state

        /// <summary>
        /// Finds a point on the level line through K that lies inside the rings, in the span nearest to K, deep enough
        /// inside the area to hold a stacked tag. Returns null when no span is deep enough.
        /// </summary>
        private static Anc LevelArrow(Ctx c, List<Pt[]> rings, Pt K)
        {
            // Only the horizontal line through K is searched, so the result always has Y equal to
            // K.Y and a zero R.
            double y = K.Y;
            List<double> xs = new List<double>();
            foreach (Pt[] ring in rings)
            {
                if (ring == null || ring.Length < 3) continue;
                for (int n = 0; n < ring.Length; n++)
                {
                    Pt p = ring[n], q = ring[(n + 1) % ring.Length];
                    // Half-open test on Y: an edge counts only when exactly one end lies above y,
                    // so a vertex on the line is counted once and level edges never divide by
                    // zero.
                    if (p.Y > y != q.Y > y) xs.Add(p.X + (y - p.Y) * (q.X - p.X) / (q.Y - p.Y));
                }
            }
            if (xs.Count < 2) return null;
            // Sorted crossings pair up as entry and exit, so xs[0]..xs[1], xs[2]..xs[3] and so on
            // are the candidate spans.
            xs.Sort();
            double gap = double.MaxValue, lo = 0.0, hi = 0.0;
            for (int q = 0; q + 1 < xs.Count; q += 2)
            {
                double l = xs[q], r = xs[q + 1];
                // A span too thin, or whose midpoint falls outside the rings (an odd crossing
                // count from nested rings), is skipped.
                if (r - l < 1e-9 || !G.PointInRings(0.5 * (l + r), y, rings)) continue;
                // Distance from K to the span, zero when K lies inside it; the span with the
                // smallest distance wins, the first one on a tie.
                double off = K.X < l ? l - K.X : K.X > r ? K.X - r : 0.0;
                if (off < gap) { gap = off; lo = l; hi = r; }
            }
            if (gap == double.MaxValue) return null;
            // The span is walked from the end nearer to K, so the first deep enough sample is also
            // the one closest to K on that side.
            bool fromLo = Math.Abs(K.X - lo) <= Math.Abs(K.X - hi);
            const int steps = 40;
            double deepest = 0.0;
            double[] depth = new double[steps + 1];
            for (int u = 0; u <= steps; u++)
            {
                // 40 steps gives 41 samples, both span ends included; with lo 0 and hi 10 the
                // samples lie 0.25 apart.
                double x = fromLo ? lo + (hi - lo) * u / steps : hi - (hi - lo) * u / steps;
                depth[u] = G.RingsDist(x, y, rings);
                deepest = Math.Max(deepest, depth[u]);
            }
            double want = Math.Max(StackShare * c.M, 1.2 * c.K);
            // The depth asked for never exceeds 80% of the deepest sample, so a narrow area can
            // still hold a tag at a shallower depth.
            double need = Math.Min(want, 0.8 * deepest);
            // Below 30% of the wanted depth the span is judged too shallow to hold a stacked tag
            // at all.
            if (deepest < 0.3 * want) return null;
            for (int w = 0; w <= steps; w++)
            {
                // The small tolerance lets a sample that equals need exactly, up to rounding,
                // still pass.
                if (depth[w] + 1e-12 < need) continue;
                double x = fromLo ? lo + (hi - lo) * w / steps : hi - (hi - lo) * w / steps;
                if (G.PointInRings(x, y, rings)) return new Anc { X = x, Y = y, R = 0.0, Depth = depth[w] };
            }
            return null;
        }

        /// <summary>
        /// Never Bend It guard: every tag that a pass bent, while its earlier copy was not bent, is put back to that earlier
        /// copy. When putting them back would leave more red than before the pass, the whole earlier list is returned instead.
        /// </summary>
        internal static List<TTag> KeepUnbent(Ctx c, List<TTag> before, List<TTag> after, string what)
        {
            // Nothing to undo when the guard is off, when either list is missing, or when the pass
            // returned the very same list it was given.
            if (!NeverBend(c) || after == null || before == null || ReferenceEquals(before, after)) return after;
            Dictionary<string, TTag> olds = new Dictionary<string, TTag>(StringComparer.Ordinal);
            // A later tag with the same Id overwrites an earlier one, so the last copy in before
            // is the one put back.
            foreach (TTag t in before) if (t != null && t.Id != null) olds[t.Id] = t;
            List<TTag> keep = null;
            int undone = 0;
            for (int i = 0; i < after.Count; i++)
            {
                TTag n = after[i];
                TTag o;
                // Only a tag bent now, whose earlier copy exists, is another object and was not
                // bent, is put back; new tags and tags that were already bent stay as they are.
                if (n == null || n.Id == null || !Bent(c, n) || !olds.TryGetValue(n.Id, out o) || ReferenceEquals(o, n) || Bent(c, o)) continue;
                // The copy is made only on the first tag put back, so a pass that bent nothing
                // returns after itself.
                if (keep == null) keep = new List<TTag>(after);
                keep[i] = o;
                undone++;
            }
            if (keep == null) return after;
            // Putting back one tag alone can clash with neighbours that moved; if that leaves more
            // red than before the pass, the whole pass is dropped.
            if (RedCount(c, keep) > RedCount(c, before))
            {
                NeverNoteAdd(what + ": undone (" + undone + " bent, put back would add red)");
                return new List<TTag>(before);
            }
            NeverNoteAdd(what + ": " + undone + " bent, put back");
            return keep;
        }

        /// <summary>
        /// Runs a pass that works on the list it is handed. In a Never Bend It run, tags the pass bent are put back
        /// through <see cref="KeepUnbent"/>.
        /// </summary>
        internal static List<TTag> PassUnbent(Ctx c, List<TTag> tags, string what, Action<List<TTag>> pass)
        {
            if (!NeverBend(c)) { pass(tags); return tags; }
            // A copy, because the pass changes the list in place and KeepUnbent needs its earlier
            // state.
            List<TTag> before = new List<TTag>(tags);
            pass(tags);
            return KeepUnbent(c, before, tags, what);
        }

        /// <summary>
        /// Lays every tag that is not kept, has a target and is still bent again: it is taken out, its target's drawn
        /// lines are added, and the widest search picks its spot. Returns how many tags it laid again.
        /// </summary>
        internal static int Unbend(Ctx c)
        {
            if (!NeverBend(c)) return 0;
            // The list is fixed before the loop, so the tags laid again here are not looked at a
            // second time.
            List<TTag> bent = c.Tags.FindAll(delegate(TTag t) { return !t.Kept && t.Target != null && Bent(c, t); });
            foreach (TTag b in bent)
            {
                c.Check();
                // The tag is taken out before its target's lines are added and the search runs, so
                // its own old spot does not block the new one.
                TakeOut(c, new HashSet<string> { b.Id });
                if (b.Target.Wire != null)
                    foreach (Pt[] w in b.Target.Wire) AddLine(c, w, b.Id, true);
                Ev f = WideSearch(c, b.Target);
                // Forced is set only when the search reports "clear"; Fits picks between the range
                // wording and "nothing clear".
                Commit(c, f, "laid at its angle (Never Bend It)" + (f.Clear ? "" : (Fits(f) ? RangeWords : ", nothing clear"))).Forced = f.Found == "clear";
            }
            if (bent.Count > 0) NeverNoteAdd("layout: " + bent.Count + " laid again at their angle");
            return bent.Count;
        }

        /// <summary>
        /// The last guard: every movable tag in the list that is still bent is laid at the candidate spot with the least
        /// touch (then the lowest cost). With no candidate it is laid at its own angle anyway, if that can be built.
        /// Returns how many tags it laid again.
        /// </summary>
        internal static int Unbend(Ctx c, List<TTag> tags)
        {
            if (!NeverBend(c)) return 0;
            int n = 0;
            for (int i = 0; i < tags.Count; i++)
            {
                TTag me = tags[i];
                if (!Movable(me) || !Bent(c, me)) continue;
                // Boxes are read again for every bent tag, since the tags laid earlier in this
                // loop changed the list.
                List<Bub> bs = tags.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
                int cOld = LeaderHits(c, me.Leader, me.Target).Crowns;
                Cand best = null;
                foreach (TTag o in Candidates(c, me))
                {
                    Cand e = Judge(c, tags, bs, i, o, cOld, me.Leader);
                    if (e == null) continue;
                    // Least touch wins; cost only breaks a tie, and the first candidate is kept
                    // when both are equal.
                    if (best == null || e.Touch < best.Touch || (e.Touch == best.Touch && e.Cost < best.Cost)) best = e;
                }
                TTag piece;
                if (best != null)
                {
                    piece = best.T;
                    piece.How = best.Touch == 0 ? "laid at its angle (Never Bend It)" : "no room at its angle (Never Bend It): its least-bad spot at it";
                    piece.NoRoom = best.Touch > 0;
                }
                else
                {
                    piece = AtItsAngle(c, me);
                    // Left bent when no allowed angle can be built unbent, and not counted in n.
                    if (piece == null) continue;
                    piece.How = "no room at its angle (Never Bend It): laid at it anyway";
                    piece.NoRoom = true;
                }
                tags[i] = piece;
                n++;
            }
            if (n > 0) NeverNoteAdd("last guard: " + n + " laid again at their angle");
            return n;
        }

        /// <summary>Builds the tag at the stub distance along each allowed angle, on both sides where the angle is near upright, and returns the first one that is not bent.</summary>
        private static TTag AtItsAngle(Ctx c, TTag me)
        {
            Anc A = me.Anchor;
            // An area target's leader starts at the anchor itself; for other kinds the anchor's R
            // is added to the reach.
            double reach = me.Target.Kind == "area" ? 0.0 : A.R;
            foreach (double a in AllowedAngles(c))
            {
                Pt s = G.UnitAt(a);
                double x = A.X + (reach + c.Stub) * s.X, y = A.Y + (reach + c.Stub) * s.Y;
                // The factor is the tangent of 5 degrees, so steep means within 5 degrees of
                // upright, where either side of the landing can make sense.
                bool steep = Math.Abs(s.X) <= 0.08748866352592401 * Math.Abs(s.Y) + 1e-9;
                // The tag's own side is tried first, then the other; with no side set, side 1
                // comes first.
                foreach (int side in (steep ? new[] { me.Side != 0 ? me.Side : 1, -(me.Side != 0 ? me.Side : 1) } : new[] { s.X > 0 ? 1 : -1 }))
                {
                    TTag piece = BuildAt(c, me, A, x, y, side, c.Landing, "");
                    if (piece != null && !Bent(c, piece)) return piece;
                }
            }
            return null;
        }

        /// <summary>How many cores a run may use by default: the LS_TAG_CORES environment variable if it holds a positive
        /// number, otherwise every core but one.</summary>
        private static int MachineCoresOf()
        {
            int e;
            string s = Environment.GetEnvironmentVariable("LS_TAG_CORES");
            // A value that is empty, not a number, zero or negative falls through to the core
            // count.
            if (!string.IsNullOrEmpty(s) && int.TryParse(s, out e) && e > 0) return e;
            // One core is left free for the host, and never fewer than one is returned.
            return Math.Max(1, Environment.ProcessorCount - 1);
        }

        /// <summary>How many cores a run may use: TidyOptions.Cores if the run set a positive number, otherwise the machine's count.</summary>
        internal static int CoresOf(TidyOptions o)
        {
            int c = o != null ? o.Cores : 0;
            return c > 0 ? c : MachineCores;
        }

        /// <summary>Adds a note to the run report of what the Never Bend It guards did.</summary>
        internal static void NeverNoteAdd(string s)
        {
            // Not locked: a note added by two threads at once can be lost.
            NeverNote = NeverNote + s + "; ";
        }

        /// <summary>True on a worker thread of <see cref="AtOnce"/>.</summary>
        internal static bool InPar { get { return _inPar; } }

        /// <summary>Captures this thread's extras, so they can be carried into a worker: the cross checks, the mend
        /// counters, the clock, the abort check, the reasons and the box cache.</summary>
        private static Carry CarryNow()
        {
            return new Carry { CrossTag = _crossTag, CrossExtra = _crossExtra, StackCross = _stackCross, MendsLeft = _mendsLeft, InSquare = _inSquare, MendCap = _mendCap, InPar = _inPar, Clock = Clock(), AbortWhen = _abortWhen, Why = _why, BoxFor = _boxFor };
        }

        private static void Put(Carry k, bool asWorker)
        {
            // The mend counters and cross checks are copied into the worker's own thread extras,
            // so every job starts from the caller's values.
            _crossTag = k.CrossTag; _crossExtra = k.CrossExtra; _stackCross = k.StackCross; _mendsLeft = k.MendsLeft;
            _inSquare = k.InSquare; _mendCap = k.MendCap;
            Join(k.Clock);
            _abortWhen = k.AbortWhen;
            // A worker is marked as in parallel and starts with no reasons or box cache of its
            // own, so nothing it builds leaks into the caller's.
            if (asWorker) { _inPar = true; _why = null; _boxFor = null; }
            else { _inPar = k.InPar; _why = k.Why; _boxFor = k.BoxFor; }
        }

        /// <summary>Runs the job for every i in 0..n-1 across up to <see cref="CoresOf"/> workers, each carrying the
        /// caller's thread extras. While the workers run, the options' Cancel points at a shared stop flag, which is raised
        /// when the original cancel asks to stop; the original cancels are put back afterwards. Returns each job's
        /// exception, if any; <paramref name="esc"/> tells whether the run was stopped.</summary>
        internal static Exception[] AtOnce(Ctx c, TidyOptions o, int n, Action<int> job, out bool esc)
        {
            Exception[] err = new Exception[n];
            esc = false;
            // With no jobs the options are never touched and no workers start.
            if (n <= 0) return err;
            System.Threading.Interlocked.Increment(ref AtOnceRuns);
            // The three shared caches are made ready on this thread, before any worker reads them.
            c.GB.Ready(); c.GS.Ready(); c.GC.Ready();
            Carry carry = CarryNow();
            int flag = 0, next = -1;
            // Every cancel inside a job reads only this flag, which this thread alone sets, so
            // workers never call the caller's own cancel.
            Func<bool> halt = delegate { return System.Threading.Volatile.Read(ref flag) != 0; };
            // Both cancels are read before either is pointed at the stop flag, and both are put back afterwards.
            TidyOptions eng = c.O;
            Func<bool> viaO = o != null ? o.Cancel : null;
            Func<bool> viaEngine = eng != null ? eng.Cancel : null;
            // The caller's cancel is polled from this thread while the workers run; the options'
            // cancel is preferred over the engine's.
            Func<bool> viaClock = viaO ?? viaEngine;
            if (o != null) o.Cancel = halt;
            if (eng != null) eng.Cancel = halt;
            c.GB.Par = c.GS.Par = c.GC.Par = true;
            try
            {
                // No more workers than jobs, and at least one.
                int cores = Math.Max(1, Math.Min(CoresOf(o ?? eng), n));
                System.Threading.Tasks.Task[] ws = new System.Threading.Tasks.Task[cores];
                for (int w = 0; w < cores; w++)
                {
                    // LongRunning asks for dedicated threads, so long jobs do not hold up the
                    // shared pool.
                    ws[w] = System.Threading.Tasks.Task.Factory.StartNew(delegate
                    {
                        // The worker thread's own extras are saved and put back in the finally, so
                        // a pooled thread is left as it was found.
                        Carry mine = CarryNow();
                        try
                        {
                            // Indices are handed out one at a time through a shared counter, so
                            // each job runs exactly once, on whichever worker is free.
                            for (int k = System.Threading.Interlocked.Increment(ref next); k < n; k = System.Threading.Interlocked.Increment(ref next))
                            {
                                // Once stopped, every job not yet started is marked cancelled
                                // rather than run.
                                if (System.Threading.Volatile.Read(ref flag) != 0) { err[k] = new OperationCanceledException(); continue; }
                                // The caller's extras are put back before every job, so one job's
                                // changes to the counters do not reach the next.
                                Put(carry, true);
                                try { job(k); }
                                catch (Exception e) { err[k] = e; }
                            }
                        }
                        finally { Put(mine, false); }
                    }, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskCreationOptions.LongRunning, System.Threading.Tasks.TaskScheduler.Default);
                }
                // Waits in 50 ms slices, so the caller's cancel is checked about twenty times a
                // second.
                while (!System.Threading.Tasks.Task.WaitAll(ws, 50))
                {
                    if (System.Threading.Volatile.Read(ref flag) == 0 && viaClock != null && viaClock())
                        System.Threading.Volatile.Write(ref flag, 1);
                }
            }
            finally
            {
                // The original cancels are put back even when a job or the wait throws.
                c.GB.Par = c.GS.Par = c.GC.Par = false;
                if (o != null) o.Cancel = viaO;
                if (eng != null) eng.Cancel = viaEngine;
            }
            esc = System.Threading.Volatile.Read(ref flag) != 0;
            return err;
        }

        /// <summary>Runs <paramref name="one"/> for every index 0..n-1: inline when there is at most one job, when already
        /// on a worker, or when only one core may be used; otherwise through <see cref="AtOnce"/>, raising a cancel when the
        /// run was stopped and rethrowing the first job's exception.</summary>
        /// <param name="c">The run; <c>c.O</c> carries the caller's options and cancel.</param>
        /// <param name="n">How many independent jobs there are.</param>
        /// <param name="one">The job, asked for by its index.</param>
        internal static void ParFor(Ctx c, int n, Action<int> one)
        {
            // Run inline inside a worker, so nested calls never start workers of their own.
            if (n <= 1 || _inPar || CoresOf(c.O) <= 1)
            {
                for (int i = 0; i < n; i++) one(i);
                return;
            }
            bool esc;
            Exception[] err = AtOnce(c, c.O, n, one, out esc);
            // A stop counts before any job error, so a cancelled run always ends in
            // OperationCanceledException.
            if (esc) throw new OperationCanceledException();
            foreach (Exception e in err)
                if (e != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
        }

        private static double RedReach(Ctx c)
        {
            // The widest of the graze, band and line tolerances, never below zero, is how near a
            // tag must be to count as close.
            return Math.Max(Math.Max(0.0, Graze(c)), Math.Max(Band(c), LineEps(c)));
        }

        /// <summary>The indices of the tags near tag i, read from a per-thread snapshot that is rebuilt when it no longer
        /// follows the list. Returns null for lists shorter than 64 tags or when the reach is not a usable number.</summary>
        private static List<int> RedNear(Ctx c, List<TTag> tags, List<Bub> bubs, int i)
        {
            // Short lists get null, so callers check every tag instead; building the snapshot
            // would not pay off below 64.
            if (tags == null || bubs == null || bubs.Count < tags.Count || tags.Count < 64) return null;
            double reach = RedReach(c);
            if (double.IsNaN(reach) || double.IsInfinity(reach)) return null;
            RedSnap rs = _red;
            // The snapshot is per thread and is rebuilt whenever it no longer matches this list
            // and its boxes.
            if (rs == null || !rs.Follow(c, tags, bubs))
            {
                int n = tags.Count;
                // Each box is padded by half the reach, so two padded boxes overlap whenever their
                // tags lie within the reach of each other.
                rs = new RedSnap { C = c, Tags = tags, Bubs = bubs, T = new TTag[n], B = new Bub[n], LRef = new List<Pt>[n], LPts = new Pt[n][], Box = new BoxD[n], Big = new bool[n], Seen = new int[n], Pad = reach / 2.0 + 1e-06 * Math.Max(1.0, c.D), Cs = c.D > 0.0 && !double.IsInfinity(c.D) ? 2.0 * c.D : 1.0 };
                for (int k = 0; k < n; k++) rs.Set(k);
                _red = rs;
            }
            return rs.Near(rs.Box[i]);
        }

        private static IEnumerable<int> AllOf(int n)
        {
            for (int k = 0; k < n; k++) yield return k;
        }

        /// <summary>The repair rounds, up to <paramref name="passes"/> of them, stopping at the first round that repairs
        /// nothing new. <paramref name="order"/> above 0 shuffles the red tags of each round in a fixed way.</summary>
        internal static int Repair(Ctx c, List<TTag> tags, int passes, int order = 0)
        {
            bool dead;
            return Repair(c, tags, passes, order, out dead);
        }

        /// <param name="stuck">True when a round repaired nothing new before the round limit was reached.</param>
        internal static int Repair(Ctx c, List<TTag> tags, int passes, int order, out bool stuck)
        {
            int n = 0;
            stuck = false;
            for (int pass = 0; pass < passes; pass++)
            {
                int made = n;
                // Boxes are read afresh at the start of each round, since the round before moved
                // tags.
                List<Bub> bubs = tags.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
                List<int> bad = new List<int>();
                for (int i = 0; i < tags.Count; i++)
                    if (Movable(tags[i]) && RedAt(c, tags, bubs, i)) bad.Add(i);
                // A fixed shuffle from the order and pass numbers alone, so the same input gives the same result.
                if (order >= 1)
                {
                    // The seed depends only on order and pass: order 1 at pass 0 always gives seed
                    // 7919.
                    Random rv = new Random(order * 7919 + pass);
                    // A Fisher-Yates shuffle of the red tags' indices.
                    for (int k = bad.Count - 1; k > 0; k--)
                    {
                        int j = rv.Next(k + 1);
                        int t = bad[k]; bad[k] = bad[j]; bad[j] = t;
                    }
                }
                foreach (int i in bad)
                {
                    c.Check();
                    LandscapeSuite.Core.TestSeam.TidyPolishTick?.Invoke(c, tags, _crossExtra > 0 ? "last resort" : "repair");
                    // Boxes are read again before each tag, as the repair before it may have moved
                    // this tag's neighbours.
                    bubs = tags.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
                    // An earlier repair in the round may already have cleared this tag.
                    if (!RedAt(c, tags, bubs, i)) continue;
                    // In the last resort, tell the search which tag is moving right now; always cleared afterwards.
                    if (_crossExtra > 0) _crossTag = tags[i].Id;
                    try { if (TryRepair(c, tags, i, true)) n++; }
                    finally { _crossTag = null; }
                }
                // A round that repairs nothing new ends the rounds early; stuck tells the caller
                // so.
                if (n == made) { stuck = true; break; }
            }
            return n;
        }

        private static bool Movable(TTag t)
        {
            // A leader with fewer than two points cannot be rebuilt, so such tags are never moved.
            return t != null && !t.Kept && t.Anchor != null && t.Target != null && t.Leader != null && t.Leader.Count >= 2;
        }

        /// <summary>How many of the tags are red right now (zero when done).</summary>
        internal static int RedCount(Ctx c, List<TTag> tags)
        {
            List<Bub> bubs = tags.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
            int n = 0;
            for (int i = 0; i < tags.Count; i++)
                if (RedAt(c, tags, bubs, i)) n++;
            return n;
        }

        /// <summary>Lifts every red tag off the map, then lays them back one at a time, the tags with the fewest
        /// touch-free spots first.</summary>
        internal static int RipUp(Ctx c, List<TTag> tags)
        {
            return RipUp(c, tags, 0.0);
        }

        /// <summary>RipUp that also lifts every movable tag whose box, or whose leader's far end, lies within
        /// <paramref name="near"/> of a red tag. With <paramref name="near"/> at zero only the red tags are lifted, and
        /// only when there are at least two. Where a strict gap is asked for, a tag whose new spot still touches is put
        /// back where it was. Returns how many tags were lifted.</summary>
        internal static int RipUp(Ctx c, List<TTag> tags, double near)
        {
            List<Bub> bs = tags.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });  // The laid-out state: the baseline.
            List<int> bad = new List<int>();
            for (int i = 0; i < tags.Count; i++)
                if (Movable(tags[i]) && RedAt(c, tags, bs, i)) bad.Add(i);
            // Without near, a single red tag has nothing to be swapped with, so at least two are
            // needed.
            if (bad.Count < (near > 0 ? 1 : 2)) return 0;
            if (near > 0)
            {
                HashSet<int> was = new HashSet<int>(bad);
                for (int k = 0; k < tags.Count; k++)
                {
                    if (was.Contains(k) || !Movable(tags[k])) continue;
                    // The last point of the leader is the one tested against the red tags' boxes.
                    Pt h = tags[k].Leader[tags[k].Leader.Count - 1];
                    foreach (int m in was)
                        if (G.Dist(bs[k].X, bs[k].Y, bs[m].X, bs[m].Y) < near || G.Dist(h.X, h.Y, bs[m].X, bs[m].Y) < near)
                        { bad.Add(k); break; }
                }
            }
            // Lift the reds off the map, so the movers are not held back by their own old spot.
            Dictionary<int, TTag> lifted = new Dictionary<int, TTag>();
            foreach (int i in bad)
            {
                lifted[i] = tags[i];
                // A clone is parked far off the map with no leader, so it blocks nobody; the
                // original is kept in lifted to put back.
                TTag t = tags[i].Clone(); t.X = 1e12; t.Y = 1e12; t.Leader = null; tags[i] = t;
            }
            // Re-read the boxes with the reds gone, so every mover sees the other tags as they now stand.
            bs = tags.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
            // Each mover's candidate spots, and how many of them are touch-free, worked out once per mover.
            Dictionary<int, List<TTag>> slots = new Dictionary<int, List<TTag>>();
            Dictionary<int, int> clear = new Dictionary<int, int>();  // each mover's count of touch-free spots

            Dictionary<int, int> cOlds = new Dictionary<int, int>();
            foreach (int i in bad)
            {
                c.Check();
                TTag me = lifted[i];
                int cOld = LeaderHits(c, me.Leader, me.Target).Crowns;
                cOlds[i] = cOld;
                List<TTag> slot = Candidates(c, me);
                slots[i] = slot;
                int z = 0;
                foreach (TTag o in slot)
                {
                    Cand e = Judge(c, tags, bs, i, o, cOld, me.Leader);
                    // Counted against the map with every mover lifted, so the count is an upper
                    // bound on what is left once others are laid.
                    if (e != null && e.Touch == 0) z++;
                }
                clear[i] = z;
            }
            List<int> order = new List<int>(bad);
            // Fewest touch-free spots first, so the hardest tags choose before the easy ones take
            // their room; the sort is stable, so ties keep the red order.
            G.StableSort(order, delegate(int p, int q) { return clear[p].CompareTo(clear[q]); });
            foreach (int i in order)
            {
                c.Check();
                TTag me = lifted[i];
                Cand hit = null;
                foreach (TTag o in slots[i])
                {
                    Cand e = Judge(c, tags, bs, i, o, cOlds[i], me.Leader);
                    if (e == null) continue;
                    // A spot on top of another tag's box is never taken, even with the least
                    // touch.
                    if (OnAnyBubble(c, tags, bs, i, o)) continue;
                    if (hit == null || e.Touch < hit.Touch || (e.Touch == hit.Touch && e.Cost < hit.Cost)) hit = e;
                }
                // With a strict gap, a mover with no touch-free spot goes back to its old spot
                // rather than to a touching one.
                tags[i] = hit != null && (hit.Touch == 0 || !StrictGap(c)) ? hit.T : me;
                bs[i] = BubAt(c, tags[i].X, tags[i].Y, tags[i].Id);
                // The box cache is cleared after each move, as it no longer matches the tags.
                _boxFor = null;
            }
            // With a strict gap, tags laid earlier may be touched by ones laid after them; up to 4
            // rounds put such tags back until a round changes nothing.
            for (int round = 0; StrictGap(c) && round < 4; round++)
            {
                bool moved = false;
                foreach (int i in order)
                {
                    // Tags already back at their old spot are skipped.
                    if ((object)tags[i] == (object)lifted[i]) continue;
                    bs = tags.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
                    _boxFor = null;
                    Cand hit = Judge(c, tags, bs, i, tags[i], cOlds[i], lifted[i].Leader);
                    if (hit != null && hit.Touch == 0) continue;
                    tags[i] = lifted[i]; moved = true;
                }
                if (!moved) break;
            }
            _boxFor = null;
            return bad.Count;
        }

        /// <summary>One more try at one red tag: lay it at a spot that touches less. When allowed, it also tries to move
        /// the one tag that blocks a spot out of the way, and, a step further, a third tag that blocks the blocker.</summary>
        private static bool TryRepair(Ctx c, List<TTag> tags, int i, bool mayEject)
        {
            TTag me = tags[i];
            List<Bub> bs = tags.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
            int cOld = LeaderHits(c, me.Leader, me.Target).Crowns;
            List<TTag> slots = Candidates(c, me);
            Cand best = null;
            List<Cand> ejects = new List<Cand>();
            // With others allowed to move, the option's eject level is used, or 1 when there are
            // no options: 1 moves one blocker, 2 up to four blockers, even red ones, 3 also tries
            // a third tag.
            int eject = !MayMoveOthers(c) ? 0 : c.O != null ? c.O.RepairEject : 1;
            bool columns = false;
            for (int round = 0; round < 2; round++)
            {
                foreach (TTag o in slots)
                {
                    Cand e = Judge(c, tags, bs, i, o, cOld, null);
                    if (e == null) continue;
                    // A spot with extra touches is never taken itself; it can only count as an
                    // eject, and only in the last resort.
                    if (e.Extra > 0 && e.Touch > 0)
                    {
                        if (c.O != null && c.O.RepairLastEject && mayEject && eject > 0 && e.Touch == 1 && e.Blocker >= 0 && Movable(tags[e.Blocker])) ejects.Add(e);
                        continue;
                    }
                    if (best == null || e.Touch < best.Touch || (e.Touch == best.Touch && e.Cost < best.Cost)) best = e;
                    if (mayEject && eject > 0 && e.Touch == 1 && e.Blocker >= 0 && Movable(tags[e.Blocker])) ejects.Add(e);
                }
                // Column spots are tried once, only when asked for and when no touch-free spot was
                // found.
                if (columns || c.O == null || !c.O.RepairColumns || (best != null && best.Touch == 0)) break;
                slots = ColumnSlots(c, me, tags, i);
                columns = true;
            }
            if (best != null && (best.Touch == 0 || !StrictGap(c)) && Apply(c, tags, i, best.T, -1, null)) return true;
            if (ejects.Count == 0) return false;
            G.StableSort(ejects, delegate(Cand p, Cand q) { return p.Cost.CompareTo(q.Cost); });
            HashSet<int> tried = new HashSet<int>();
            foreach (Cand s in ejects)
            {
                int u = s.Blocker;
                // At level 1 only one blocker is tried; at 2 and up, four distinct ones.
                if (tried.Count >= (eject >= 2 ? 4 : 1) || tried.Contains(u)) continue;
                // Below level 2 a blocker that is already red is left alone.
                if (eject < 2 && RedAt(c, tags, bs, u)) continue;
                tried.Add(u);
                TTag mine = tags[i];
                // The tag is placed at its new spot for a moment, so the blocker's spots are
                // judged against it; it is always put back before any move is applied.
                tags[i] = s.T;
                List<Bub> bsMoved = tags.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
                int uOld = LeaderHits(c, tags[u].Leader, tags[u].Target).Crowns;
                Cand away = null;
                List<Cand> chain = new List<Cand>();
                foreach (TTag o in Candidates(c, tags[u]))
                {
                    Cand f = Judge(c, tags, bsMoved, u, o, uOld, null);
                    if (f == null) continue;
                    if (f.Touch == 0)
                    {
                        if (away == null || f.Cost < away.Cost) away = f;
                    }
                    else if (eject >= 3 && f.Touch == 1 && f.Blocker >= 0 && f.Blocker != i && Movable(tags[f.Blocker])) chain.Add(f);
                }
                tags[i] = mine;
                if (away != null && Apply(c, tags, i, s.T, u, away.T)) return true;
                if (chain.Count == 0) continue;
                G.StableSort(chain, delegate(Cand p, Cand q) { return p.Cost.CompareTo(q.Cost); });
                HashSet<int> third = new HashSet<int>();
                foreach (Cand ch in chain)
                {
                    int v = ch.Blocker;
                    // At most three third tags are tried for each blocker.
                    if (third.Count >= 3 || third.Contains(v)) continue;
                    third.Add(v);
                    TTag keepI = tags[i], keepU = tags[u];
                    tags[i] = s.T; tags[u] = ch.T;
                    List<Bub> bsBoth = tags.ConvertAll(delegate(TTag t) { return BubAt(c, t.X, t.Y, t.Id); });
                    int vOld = LeaderHits(c, tags[v].Leader, tags[v].Target).Crowns;
                    Cand last = null;
                    foreach (TTag o in Candidates(c, tags[v]))
                    {
                        Cand g = Judge(c, tags, bsBoth, v, o, vOld, null);
                        if (g != null && g.Touch <= 0 && (last == null || g.Cost < last.Cost)) last = g;
                    }
                    // Put back before applying, since ApplyMoves works from the list as it was.
                    tags[i] = keepI; tags[u] = keepU;
                    if (last != null && ApplyMoves(c, tags, new[] { new KeyValuePair<int, TTag>(i, s.T), new KeyValuePair<int, TTag>(u, ch.T), new KeyValuePair<int, TTag>(v, last.T) })) return true;
                }
            }
            return false;
        }

        /// <summary>The candidate spots for a tag: at its own anchor and at up to 12 (60 in a wide pass) of its target's
        /// anchors, spread by distance from its own, along every sweep angle, at every reach of the ladder, on both sides
        /// where the angle is near upright, and at every landing height.</summary>
        private static List<TTag> Candidates(Ctx c, TTag me)
        {
            List<TTag> outs = new List<TTag>();
            List<Anc> seen = new List<Anc>();
            List<Anc> anchors = me.Target.Anchors;
            bool widePass = c.O != null && c.O.RepairWide;
            int best = widePass ? 60 : 12;
            if (anchors != null && anchors.Count > 0)
            {
                List<Anc> byd = new List<Anc>(anchors);
                G.StableSort(byd, delegate(Anc p, Anc q)
                {
                    return G.Dist(p.X, p.Y, me.Anchor.X, me.Anchor.Y).CompareTo(G.Dist(q.X, q.Y, me.Anchor.X, me.Anchor.Y));
                });
                // The step thins the nearest anchors evenly: 100 anchors with a limit of 12 give a
                // step of 8, so anchors 0, 8, 16 … 88 are taken.
                int step = Math.Max(1, byd.Count / best);
                for (int q = 0; q < byd.Count && seen.Count < best; q += step) seen.Add(byd[q]);
            }
            // The tag's own anchor always comes first, unless the thinning already took it.
            if (!seen.Exists(delegate(Anc a) { return a.X == me.Anchor.X && a.Y == me.Anchor.Y; })) seen.Insert(0, me.Anchor);
            double S = Stretch(c);
            List<double> steps = RangeReaches(c);
            // Longer reaches, 1.5 and 2 times the cap, are added only when the stretch is over
            // one.
            if (S > 1.0) { steps.Add(1.5 * c.Cap); steps.Add(2.0 * c.Cap); }
            // Reaches past the range, in half steps from one Text Height up to the tag's last reach.
            double last = LastFor(c, me, S, c.O != null ? c.O.RepairLastReach : 0.0);
            // With a Text Height of 1 and a last reach of 3, the reaches are 1, 1.5, 2, 2.5 and 3
            // times the cap.
            for (double step = TextH; step <= last + 1e-9; step += 0.5) steps.Add(step * c.Cap);
            if (widePass && S > 1.0) { steps.Add(1.25 * c.Cap); steps.Add(1.75 * c.Cap); }
            List<double> lands = new List<double> { c.Landing };
            if (c.LandMin > 0 && c.LandMin < c.Landing - 1e-9) lands.Add(c.LandMin);
            if (widePass && c.LandMax > c.Landing + 1e-9) lands.Add(c.LandMax);
            List<double> spread = SweepDegs(c);
            foreach (Anc A in seen)
            {
                double reach = me.Target.Kind == "area" ? 0.0 : A.R;
                foreach (double deg in spread)
                {
                    double ang = deg * Math.PI / 180.0;
                    double vx = Math.Cos(ang), vy = Math.Sin(ang);
                    bool steep = Math.Abs(vx) <= 0.08748866352592401 * Math.Abs(vy) + 1e-9;  // Within 5 degrees of upright
                    foreach (double run in steps)
                    {
                        // Reaches of zero or less are skipped.
                        if (run <= 0) continue;
                        double ex = A.X + (reach + run) * vx, ey = A.Y + (reach + run) * vy;
                        foreach (int side in (steep ? new[] { 1, -1 } : new[] { vx > 0 ? 1 : -1 }))
                        {
                            foreach (double land in lands)
                            {
                                Asm a = Assemble(c, ex, ey, A, new Head { Mode = "bend", Fixed = true, Side = side, Land = land });
                                // Shapes that fold back or cross themselves are dropped.
                                if (a.Fold || a.Self) continue;
                                TTag piece = me.Clone();
                                piece.X = a.B.X; piece.Y = a.B.Y; piece.Side = a.S; piece.Land = a.Land; piece.Bend = a.K;
                                piece.Anchor = A;
                                // The leader runs from its end through the bend to the anchor
                                // point.
                                piece.Leader = new List<Pt> { a.E, a.K, a.A }; piece.Stack = null;
                                piece.Gathered = false; piece.Packed = false; piece.Hole = false; piece.NoRoom = false;
                                piece.How = "repaired: moved to a spot that touches fewer tags";
                                outs.Add(piece);
                            }
                        }
                    }
                }
            }
            return outs;
        }

        #endregion
    }
}
