using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Follow
{
    /// <summary>
    /// The World button is pressed once and returns at once. The lay itself is worked on
    /// a thread of its own, while the drawing stays as it is until it comes back. There
    /// never runs more than one lay of the same wall.
    /// </summary>
    public static class FollowWork
    {
        /// <summary>
        /// Whatever is asking for a lay, it asks here, and a lay asked for the same way as
        /// one already kept and finished costs nothing.
        /// </summary>
        public static FollowLay Lay(FollowInput input)
        {
            // Two inputs with equal keys are treated as the same lay, so anything that changes the
            // result has to be part of KeyOf.
            var key = KeyOf(input);
            Task<FollowLay> asked = null;
            lock (Gate)
            {
                var have = Jobs.LastOrDefault(j => j.Key == key);
                // A job that finished with nothing is removed by Start, so a finished job that is
                // still listed normally carries its result.
                if (have != null && have.Finished && have.Done != null) return have.Done;
                // One already laying this, and the drawing asks for it now, is what the
                // work is for, so the ask stands for its answer too and never a second lay.
                if (have != null && !have.Finished) asked = have.Task;
            }
            // Waiting on Result blocks this thread until the running lay ends; a cancelled or
            // failed one gives null or throws, and then the lay is worked here instead.
            if (asked != null)
                try { var got = asked.Result; if (got != null) return got; }
                catch (Exception) { }
            // This runs outside the lock and without a FollowStop ask, so Check never stops it.
            var fresh = FollowEngine.Lay(input);
            KeepFinished(key, fresh);
            return fresh;
        }
        /// <summary>Whatever this kind of lay kept last is what it keeps instead now.</summary>
        static void KeepFinished(string key, FollowLay fl)
        {
            if (fl == null) return;
            lock (Gate)
            {
                // Any running job under the same key is dropped from the list without being
                // cancelled, and its result is never kept.
                Jobs.RemoveAll(x => x.Key == key);
                var t = new TaskCompletionSource<FollowLay>(); t.SetResult(fl);
                Jobs.Add(new Job { Key = key, Task = t.Task, Stop = new CancellationTokenSource(), Done = fl, Finished = true });
                while (Jobs.Count > Keep) Jobs.RemoveAt(0);
            }
        }

        /// <summary>
        /// Start and KeepFinished trim the list to this many jobs.
        /// </summary>
        const int Keep = 2;
        sealed class Job
        {
            public string Key;
            public Task<FollowLay> Task;
            public CancellationTokenSource Stop;
            public FollowLay Done;
            public bool Finished;
        }
        readonly static object Gate = new object();
        readonly static List<Job> Jobs = new List<Job>();

        /// <summary>Everything the lay is laid with, for comparing one lay against another.</summary>
        public static string KeyOf(FollowInput i)
        {
            // Null input gives the empty key.
            if (i == null) return "";
            var s = new System.Text.StringBuilder(160);
            var unit = i.Unit;
            // "R" formatting round-trips the double, so values that differ only in their last bits
            // still make different keys.
            s.Append(unit == null ? "-" : R(unit.L) + "x" + R(unit.W) + "g" + R(unit.Gap) + "b" + unit.Bond + "j" + R(unit.JointMax));
            s.Append("|").Append(Hash(i.Loops)).Append("|").Append(HashArcs(i.Arcs)).Append("|").Append(Hash(i.Hidden));
            s.Append("|").Append(i.Courses ? 1 : 0).Append(i.AllEdges ? 1 : 0).Append(i.NoSplit ? 1 : 0).Append(i.NoGraph ? 1 : 0);
            s.Append("|").Append(i.Curves).Append("|").Append(i.Turning).Append("|").Append(i.CurveWay);
            // The sets are sorted ordinally so the same members give the same key whatever order
            // they were added in.
            s.Append("|t:").Append(string.Join(",", (i.Toggled ?? new HashSet<string>()).OrderBy(x => x, StringComparer.Ordinal)));
            s.Append("|s:").Append(string.Join(",", (i.Swapped ?? new HashSet<string>()).OrderBy(x => x, StringComparer.Ordinal)));
            s.Append("|p:").Append(i.Pattern ?? "").Append("|c:").Append(i.Centre.HasValue ? R(i.Centre.Value.X) + "," + R(i.Centre.Value.Y) : "");
            s.Append("|sp:").Append(R(i.Span)).Append("|a:").Append(R(i.Angle)).Append("|o:").Append(i.Only ?? "");
            return s.ToString();
        }
        static string R(double v) { return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }
        static string Hash(IEnumerable<IList<LayPt>> loops)
        {
            if (loops == null) return "none";
            // The FNV-1a 64-bit offset basis; Mix below multiplies by the FNV-1a 64-bit prime one
            // byte at a time.
            ulong h = 14695981039346656037UL;
            int n = 0, rings = 0;
            foreach (var ring in loops)
            {
                rings++;
                // Mixing in the ring's count separates where one ring ends and the next begins, so
                // [[a,b],[c]] and [[a],[b,c]] hash differently.
                h = Mix(h, 0xA5A5A5A5UL + (ulong)rings);
                if (ring == null) continue;
                foreach (var p in ring)
                {
                    // Hashing the raw bits means 0.0 and -0.0 give different keys.
                    h = Mix(h, (ulong)BitConverter.DoubleToInt64Bits(p.X));
                    h = Mix(h, (ulong)BitConverter.DoubleToInt64Bits(p.Y));
                    n++;
                }
            }
            // The ring and point counts go in front of the hash, so inputs whose hashes collide
            // but whose counts differ still get different keys.
            return rings.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":" + n.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":" + h.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
        }
        static string HashArcs(List<List<int[]>> arcs)
        {
            if (arcs == null) return "none";
            ulong h = 14695981039346656037UL;
            foreach (var loop in arcs)
            {
                // Each loop adds a marker, so empty or null loops still change the hash.
                h = Mix(h, 0x5A5AUL);
                if (loop == null) continue;
                foreach (var arc in loop)
                {
                    if (arc == null) continue;
                    // A negative int is cast to uint before widening, so only its low 32 bits are
                    // mixed; Mix still reads all 8 bytes, which gives four zero bytes.
                    foreach (var v in arc) h = Mix(h, (uint)v);
                }
            }
            return h.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
        }
        static ulong Mix(ulong h, ulong v)
        {
            // Example: v = 0x0102 is mixed as bytes 02, 01, then six zeros, least significant
            // first.
            for (int i = 0; i < 8; i++) { h ^= (v >> (8 * i)) & 0xFF; h *= 1099511628211UL; }
            return h;
        }

        /// <summary>The lay this drawing has already had, if it is there.</summary>
        public static bool TryDone(string key, out FollowLay fl)
        {
            lock (Gate) { var j = Jobs.LastOrDefault(x => x.Key == key); fl = (j != null && j.Finished) ? j.Done : null; return j != null && j.Finished && j.Done != null; }
        }

        /// <summary>True while this lay is still being worked on.</summary>
        public static bool Working(string key) { lock (Gate) return Jobs.Any(x => x.Key == key && !x.Finished); }

        /// <summary>
        /// Lay on a thread of its own, and return at once. <paramref name="budgetMs"/> is
        /// the longest it may take before giving up.
        /// </summary>
        public static Task<FollowLay> Start(FollowInput input, string key, int budgetMs)
        {
            lock (Gate)
            {
                var have = Jobs.LastOrDefault(x => x.Key == key);
                // Any job under this key, finished or still running, gives back its task; a fresh
                // one is never started alongside it.
                if (have != null) return have.Task;
                var job = new Job { Key = key, Stop = new CancellationTokenSource() };
                // CancelAfter starts its clock now, so the budget includes any time the task
                // spends waiting for a thread-pool thread.
                if (budgetMs > 0) job.Stop.CancelAfter(budgetMs);
                var stop = job.Stop.Token;
                job.Task = Task.Run(() =>
                {
                    FollowLay fl = null;
                    // Check works only on this thread, because FollowStop's ask is thread-static.
                    try { using (FollowStop.When(() => stop.IsCancellationRequested)) fl = FollowEngine.Lay(input); }
                    catch (OperationCanceledException) { fl = null; }
                    catch (Exception) { fl = null; }
                    // A lay that finished after the deadline or a cancel is thrown away, even if
                    // it completed.
                    if (stop.IsCancellationRequested) fl = null;
                    lock (Gate)
                    {
                        job.Finished = true;
                        job.Done = fl;
                        // Failed or cancelled jobs leave the list so the next Start lays again.
                        // Remove is a no-op when the job was already evicted or forgotten.
                        if (fl == null) Jobs.Remove(job);
                    }
                    return fl;
                });
                Jobs.Add(job);
                while (Jobs.Count > Keep)
                {
                    // Finished jobs are evicted before running ones; when none is finished, the
                    // oldest is cancelled.
                    var old = Jobs.FirstOrDefault(x => x.Finished) ?? Jobs[0];
                    // Cancel can throw if the source was already disposed; it is ignored here.
                    try { old.Stop.Cancel(); } catch { }
                    Jobs.Remove(old);
                }
                return job.Task;
            }
        }

        /// <summary>Ask every other job to wind down, so the one just asked for has the processor.</summary>
        public static void StopAllBut(string key)
        {
            // Finished jobs and the named key stay, so results already kept are still reused.
            lock (Gate)
                foreach (var j in Jobs.Where(x => !x.Finished && x.Key != key).ToList())
                { try { j.Stop.Cancel(); } catch { } Jobs.Remove(j); }
        }

        /// <summary>
        /// Lose every lay the World button kept, for when something underneath changed and
        /// what was kept can no longer be right. Anything still laying stops, and whatever
        /// comes back gets laid again rather than kept.
        /// </summary>
        public static void Forget()
        {
            lock (Gate)
            {
                // Cancelled jobs drop their result when they end, and Jobs.Remove in Start then
                // finds nothing to remove.
                foreach (var j in Jobs) if (!j.Finished) { try { j.Stop.Cancel(); } catch { } }
                Jobs.Clear();
            }
        }

        /// <summary>
        /// The rings a lay covers, counted out from the centre by the unit's depth, so the
        /// toggle buttons can show exactly the rings this lay laid out, and no more. Zero when
        /// the unit is not given, or there is nothing to lay on.
        /// </summary>
        public static int RingsOf(FollowInput i)
        {
            if (i == null || i.Unit == null || i.Unit.D <= 0 || i.Loops == null || i.Loops.Count == 0) return 0;
            bool any;
            var c = FollowPatterns.CentreOf(i.Loops, i.Centre, out any);
            double far = 0;
            foreach (var ring in i.Loops)
                if (ring != null) foreach (var p in ring) far = Math.Max(far, (p - c).Length);
            // Example: the farthest point is 2.3 from the centre and D is 1, giving 3 rings.
            return (int)Math.Ceiling(far / i.Unit.D);
        }
    }

}
