using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// While a phase is declared (<see cref="Defer"/>), Health's reads are
    /// queued and run on the next idle, one per key.
    /// </summary>
    public static class HealthLive
    {
        public static bool Deferring { get; private set; }
        public static event Action Ready;
        public static long Epoch { get; private set; }

        /// <summary>Invalidates every kept reading made before this call.</summary>
        public static void Forget() => Epoch++;

        /// <summary>The current idle dispatch's identity: zero before the
        /// first, else one per dispatch.</summary>
        public static long Cycle { get; private set; }
        public static bool InReady { get; private set; }

        /// <summary>
        /// Tokens restore the state seen at their creation, so nested Defer calls unwind correctly
        /// when disposed innermost first.
        /// </summary>
        public static IDisposable Defer()
        {
            var t = new Token(Deferring);
            Deferring = true;
            return t;
        }
        private sealed class Token : IDisposable
        {
            readonly bool _was;
            bool _done;
            public Token(bool was) { _was = was; }
            public void Dispose()
            {
                // Disposing twice restores only once.
                if (_done) return;
                _done = true;
                HealthLive.Deferring = _was;
            }
        }

        public static int Pending { get { lock (_queue) return _queue.Count; } }

        /// <summary>One read per key may be pending; a later one replaces it.</summary>
        public static long Queued => System.Threading.Interlocked.Read(ref _queued);
        static long _queued;

        /// <summary>
        /// A null key shares the empty-string slot. Queued counts every call, including ones that
        /// replace a pending read, so it can exceed Pending.
        /// </summary>
        public static void Queue(string key, Action read)
        {
            if (read == null) return;
            lock (_queue) _queue[key ?? ""] = read;
            System.Threading.Interlocked.Increment(ref _queued);
            Hook();
        }

        /// <summary>
        /// At most one Idle subscription; if subscribing throws, the flag is reset so a later Queue
        /// retries.
        /// </summary>
        static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            try { Application.Idle += OnIdle; }
            catch { _hooked = false; }
        }

        /// <summary>
        /// Runs the queued reads once nothing is busy, then raises
        /// <see cref="Ready"/>.  With no drawing open, or while a redo holds,
        /// the queue is dropped.
        /// </summary>
        static void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribes first: Idle fires repeatedly, and each dispatch must be asked for
            // again.
            try { Application.Idle -= OnIdle; } catch { }
            _hooked = false;
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    lock (_queue) _queue.Clear();
                    return;
                }
                // While busy, the queue is kept and the handler re-hooks to try on a later idle.
                if (Quiescence.Busy() || Quiescence.SuiteRunOn())
                {
                    Hook();
                    return;
                }
                if (RedoGuard.Holds())
                {
                    lock (_queue) _queue.Clear();
                    return;
                }
                List<Action> batch;
                // The batch is taken out under the lock and run outside it, so a read that queues
                // again lands in the next dispatch instead of deadlocking or altering this batch.
                lock (_queue) { batch = _queue.Values.ToList(); _queue.Clear(); }
                if (batch.Count == 0) return;
                // Cycle rises only for a dispatch that runs reads, so readings from the same batch
                // share one Cycle.
                Cycle++;
                foreach (var read in batch)
                {
                    // One failing read is noted and does not stop the rest of the batch.
                    try { read(); } catch (Exception x) { Fault.Note("HealthLive — a drawing's Health rows were not read", x); }
                }
                var ready = Ready;
                // InReady lets KeptReads honour readings made in this dispatch while Ready
                // handlers run; finally clears it even if a handler throws.
                if (ready != null) { InReady = true; try { ready(); } finally { InReady = false; } }
            }
            catch (Exception x) { Fault.Note("HealthLive.OnIdle", x); }
        }
        static readonly Dictionary<string, Action> _queue = new Dictionary<string, Action>(StringComparer.Ordinal);

        /// <summary>A kept reading's failure, raised again to its caller.</summary>
        public sealed class Again : Exception { public Again(Exception inner) : base(inner == null ? "" : inner.Message, inner) { } }

        private static bool _hooked;
    }

    /// <summary>
    /// Health's kept reads, one per open drawing, beside the change stamp,
    /// unit and scale they were read at.  A kept reading is honoured while
    /// those still hold, or within the idle dispatch that made it, and never
    /// across a <see cref="HealthLive.Forget"/>.  Keyed by the document's name.
    /// </summary>
    public sealed class KeptReads<T> where T : class
    {
        string _name;
        readonly Dictionary<string, Kept> _kept = new Dictionary<string, Kept>(StringComparer.OrdinalIgnoreCase);

        public KeptReads(string name) { _name = name ?? ""; }

        /// <param name="extraNow">the reader's current value of a fact the
        /// reading depends on, compared with <paramref name="extraOf"/> of the
        /// kept value; null where there is none.</param>
        public T Get(Document doc, Func<T, string> extraNow, Func<T, string> extraOf, Func<Document, T> read, out bool queued)
        {
            queued = false;
            var db = doc.Database;
            var change = DrawingChange.Of(db);
            var unit = ThumbnailService.UnitShortOf(db) ?? "";
            double mm = ThumbnailService.MmPerUnitOf(db);
            Kept k;
            lock (_kept) _kept.TryGetValue(doc.Name ?? "", out k);
            // A change stamp of zero is never trusted as unchanged, so such a reading is valid
            // only through the same-dispatch rule below.
            bool valid = k != null && change != 0 && k.Change == change && k.Unit == unit && k.MmPerU.Equals(mm);
            // Within Ready, a reading from this very dispatch stands even if the change stamp
            // moved, but never across a unit or scale change.
            if (!valid && k != null && HealthLive.InReady && k.Cycle == HealthLive.Cycle
                && k.Unit == unit && k.MmPerU.Equals(mm))
            {
                // honoured within the dispatch that made the reading
                valid = true;
            }
            if (valid && k.Epoch != HealthLive.Epoch) valid = false;
            // A kept failure is replayed only while deferring; otherwise the read is tried again.
            if (valid && k.Error != null && !HealthLive.Deferring) valid = false;
            if (valid && k.Error == null && extraNow != null)
            {
                // A null extraOf compares against the empty string, and a null current value never
                // equals it, so the reading is redone.
                string now = extraNow(k.Value), was = extraOf == null ? "" : (extraOf(k.Value) ?? "");
                if (now != was) valid = false;
            }
            if (!valid)
            {
                if (HealthLive.Deferring)
                {
                    // The reader name joins the document name so different KeptReads over one
                    // drawing queue separately.
                    var key = _name + "|" + doc.Name;
                    HealthLive.Queue(key, () =>
                    {
                        var active = Application.DocumentManager.MdiActiveDocument;
                        // If another drawing became active, the queued read is skipped and that
                        // drawing reads again when asked.
                        if (!Object.ReferenceEquals(active, doc)) return;       // the answer followed its drawing
                        ReadInto(doc, read);
                    });
                    queued = true;
                    // While deferring, the caller gets null with queued set and should wait for
                    // Ready.
                    return default(T);
                }
                k = ReadInto(doc, read);
            }
            // A booked failure is rethrown wrapped, keeping the original as its inner exception.
            if (k.Error != null) throw new HealthLive.Again(k.Error);
            return k.Value;
        }

        /// <summary>Reads and books the entry; its Error says how the read
        /// ended.</summary>
        private Kept ReadInto(Document doc, Func<Document, T> read)
        {
            Kept b = new Kept();
            try { b.Value = read(doc); }
            catch (Exception x) { b.Error = x; }
            var db = doc.Database;
            // The stamps are taken after the read, so they describe the drawing as the value was
            // read.
            b.Change = DrawingChange.Of(db);
            b.Unit = ThumbnailService.UnitShortOf(db) ?? "";
            b.MmPerU = ThumbnailService.MmPerUnitOf(db);
            b.Epoch = HealthLive.Epoch;
            b.Cycle = HealthLive.Cycle;
            lock (_kept) _kept[doc.Name ?? ""] = b;
            return b;
        }

        /// <summary>Drops every kept reading.</summary>
        public void Clear() { lock (_kept) _kept.Clear(); }


        sealed class Kept
        {
            public long Change;
            public long Epoch, Cycle;
            public string Unit = "";
            public double MmPerU;
            public T Value;
            public Exception Error;
        }
    }
}
